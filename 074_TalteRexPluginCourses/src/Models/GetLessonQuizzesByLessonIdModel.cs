/*
 * Input holding the required lesson id whose quizzes are fetched.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetLessonQuizzesByLessonIdModel
{
    [Required(ErrorMessage = "Parent Lesson Id is required.")]
    public Guid LessonId { get; set; }
}
