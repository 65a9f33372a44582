/*
 * Input holding the required lesson id whose resources are fetched.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetLessonResourcesByLessonIdModel
{
    [Required(ErrorMessage = "Parent Lesson is required.")]
    public Guid Lesson { get; set; }
}
