/*
 * Pairs a required course id with a required instructor id, naming one course–instructor link to
 * remove.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class RemoveCourseInstructorModel
{
    [Required(ErrorMessage = "Course is required.")]
    public Guid Course { get; set; }
    [Required(ErrorMessage = "Instructor is required.")]
    public Guid Instructor { get; set; }
}
