/*
 * Carries one quiz submission: the quiz identifier, a list of answers, and an optional time taken
 * and attempt identifier.
 */
namespace TalteRex.App.Courses.Models
{
    public class SubmitLessonQuizModel
    {
        public Guid Id { get; set; }
        public List<QuizAnswerDto> Answers { get; set; } = new List<QuizAnswerDto>();
        public int? TimeTakenSeconds { get; set; }
        public Guid? AttemptId { get; set; }
    }
    /// <summary>
    /// Holds an answer as a single string or as a list of strings; both may be null, and its Id is
    /// an int, not a Guid.
    /// </summary>
    public class QuizAnswerDto
    {
        public int Id { get; set; }
        public string? Answer { get; set; }
        public List<string>? Answers { get; set; }
    }
}
