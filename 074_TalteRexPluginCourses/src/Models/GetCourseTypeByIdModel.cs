/*
 * Lookup input holding the required id of one course type.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetCourseTypeByIdModel
{
    [Required(ErrorMessage = "CourseType Id is required.")]
    public Guid Id { get; set; }
}
