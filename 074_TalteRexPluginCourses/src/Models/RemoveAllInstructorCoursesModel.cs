/*
 * Input holding the required instructor id whose course links are removed.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class RemoveAllInstructorCoursesModel
{
    [Required(ErrorMessage = "Instructor is required.")]
    public Guid Instructor { get; set; }
}
