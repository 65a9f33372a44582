/*
 * Input holding the required course id whose reviews are fetched.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetCourseReviewsByCourseModel
{
    [Required(ErrorMessage = "Parent Course Id is required.")]
    public Guid Course { get; set; }
}
