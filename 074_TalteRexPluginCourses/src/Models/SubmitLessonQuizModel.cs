/*
 * A quiz submission: the required quiz id, an answer list that starts empty rather than null, and
 * optional time taken in seconds and attempt id. Each answer has an integer id, a single text
 * answer and a list of text answers, both nullable.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class SubmitLessonQuizModel
{
    [Required(ErrorMessage = "LessonQuiz Id is required.")]
    public Guid Id { get; set; }
    public List<QuizAnswerDto> Answers { get; set; } = new();
    public int? TimeTakenSeconds { get; set; } 
    public Guid? AttemptId { get; set; } 
}

public class QuizAnswerDto
{
    public int Id { get; set; }
    public string? Answer { get; set; }
    public List<string>? Answers { get; set; }
}
