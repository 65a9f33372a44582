/*
 * Lookup input for one course by slug; RequiredAttribute rejects the empty default.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetCourseBySlugModel
{
    [Required(ErrorMessage = "Course slug is required.")]
    public string Slug { get; set; } = "";
}
