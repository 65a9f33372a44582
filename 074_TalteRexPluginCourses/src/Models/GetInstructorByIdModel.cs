/*
 * Lookup input holding the required id of one instructor.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetInstructorByIdModel
{
    [Required(ErrorMessage = "Instructor Id is required.")]
    public Guid Id { get; set; }
}
