/*
 * Partial update for an instructor: required id, optional user link, bio, credentials, expertise,
 * active flag, and social links as a name-to-value string dictionary.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateInstructorModel
{
    [Required(ErrorMessage = "Instructor Id is required.")]
    public Guid Id { get; set; }
    public Guid? UserId { get; set; } = null;
    public string? Bio { get; set; } = null;
    public string? Credentials { get; set; } = null;
    public string? ExpertiseArea { get; set; } = null;
    public Dictionary<string, string>? SocialLinks { get; set; } = null;
    public bool? IsActive { get; set; } = null;
}
