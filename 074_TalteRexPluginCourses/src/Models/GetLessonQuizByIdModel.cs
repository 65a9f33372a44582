/*
 * Lookup input holding the required id of one lesson quiz.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetLessonQuizByIdModel
{
    [Required(ErrorMessage = "LessonQuiz Id is required.")]
    public Guid Id { get; set; }
}
