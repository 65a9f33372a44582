/*
 * Input holding the required lesson id whose slides are fetched.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetLessonSlidesByLessonIdModel
{
    [Required(ErrorMessage = "Parent Lesson Id is required.")]
    public Guid LessonId { get; set; }
}
