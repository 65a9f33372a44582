/*
 * Quiz for one lesson; questions and answers are untyped, each starting as a bare non-null object.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateLessonQuizModel
    {
        public Guid LessonId { get; set; }
        public object QuizQuestions { get; set; } = new object();
        public object QuizAnswers { get; set; } = new object();
    }
}
