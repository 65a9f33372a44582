/*
 * Input holding the required user id whose enrollments are fetched.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetUserEnrollmentsByUserModel
{
    [Required(ErrorMessage = "Parent User is required.")]
    public Guid User { get; set; }
}
