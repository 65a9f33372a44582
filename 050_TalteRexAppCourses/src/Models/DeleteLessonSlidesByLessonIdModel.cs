/*
 * Wraps one lesson Guid; if it is left unset, it equals Guid.Empty.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class DeleteLessonSlidesByLessonIdModel
    {
        public Guid LessonId { get; set; }
    }
}
