/*
 * Holds one LessonId Guid, which defaults to Guid.Empty when unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetLessonQuizzesByLessonIdModel
    {
        public Guid LessonId { get; set; }
    }
}
