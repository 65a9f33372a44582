/*
 * Lookup input holding the required id of one course tag.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetCourseTagByIdModel
{
    [Required(ErrorMessage = "CourseTag Id is required.")]
    public Guid Id { get; set; }
}
