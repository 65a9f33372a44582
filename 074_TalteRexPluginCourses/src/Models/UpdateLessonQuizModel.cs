/*
 * Update input for a lesson quiz: required quiz and lesson ids, with questions and answers typed
 * as object, each starting as an empty object rather than null.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateLessonQuizModel
{
    [Required(ErrorMessage = "LessonQuiz Id is required.")]
    public Guid Id { get; set; }
    [Required(ErrorMessage = "Parent Lesson is required.")]
    public Guid Lesson { get; set; }
    public object QuizQuestions { get; set; } = new object();
    public object QuizAnswers { get; set; } = new object();
}
