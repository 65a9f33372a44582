/*
 * Lookup input holding the required id of one course.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetCourseByIdModel
{
    [Required(ErrorMessage = "Course Id is required.")]
    public Guid Id { get; set; }
}
