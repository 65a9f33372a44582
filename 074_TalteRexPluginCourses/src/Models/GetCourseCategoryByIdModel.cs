/*
 * Lookup input holding the required id of one course category.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetCourseCategoryByIdModel
{
    [Required(ErrorMessage = "CourseCategory Id is required.")]
    public Guid Id { get; set; }
}
