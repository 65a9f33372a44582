/*
 * Wraps a LessonId Guid, which is Guid.Empty if not supplied.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetLessonSlidesByLessonIdModel
    {
        public Guid LessonId { get; set; }
    }
}
