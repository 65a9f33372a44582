/*
 * Lookup input holding the required id of one user enrollment.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetUserEnrollmentByIdModel
{
    [Required(ErrorMessage = "UserEnrollment Id is required.")]
    public Guid Id { get; set; }
}
