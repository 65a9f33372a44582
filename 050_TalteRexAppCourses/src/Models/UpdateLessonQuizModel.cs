/*
 * Holds a quiz's Id and lesson, with its questions and answers as untyped objects.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateLessonQuizModel
    {
        public Guid Id { get; set; }
        public Guid Lesson { get; set; }
        /// <summary>
        /// Both start as plain objects, not null.
        /// </summary>
        public object QuizQuestions { get; set; } = new();
        public object QuizAnswers { get; set; } = new();
    }
}
