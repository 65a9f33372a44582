/*
 * Holds a lesson Guid and untyped quiz payloads.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class CreateLessonQuizModel
    {
        public Guid LessonId { get; set; }
        /// <summary>
        /// Both payloads start as an empty object instance rather than null.
        /// </summary>
        public object QuizQuestions { get; set; } = new object();
        public object QuizAnswers { get; set; } = new object();
    }
}
