/*
 * Carries a single lesson Guid, which reads as Guid.Empty when unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class DeleteLessonQuizzesByLessonIdModel
    {
        public Guid LessonId { get; set; }
    }
}
