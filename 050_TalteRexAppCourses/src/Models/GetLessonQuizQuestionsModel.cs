/*
 * Wraps a LessonId Guid, which is Guid.Empty if the caller omits it.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetLessonQuizQuestionsModel
    {
        public Guid LessonId { get; set; }
    }
}
