/*
 * Input holding the required course id whose lessons are fetched.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetLessonsByCourseIdModel
{
    [Required(ErrorMessage = "Parent Course is required.")]
    public Guid Course { get; set; }
}
