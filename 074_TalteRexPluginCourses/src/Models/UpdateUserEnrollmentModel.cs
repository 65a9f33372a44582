/*
 * Partial update for a user's enrollment: required id, optional user and course links, enrolment,
 * expiry, last-access and completion times, a decimal progress percentage, completion and
 * certificate flags, and a certificate URL.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateUserEnrollmentModel
{
    [Required(ErrorMessage = "UserEnrollment Id is required.")]
    public Guid Id { get; set; }
    public Guid? User { get; set; } = null;
    public Guid? Course { get; set; } = null;
    public DateTime? EnrolledOn { get; set; } = null;
    public DateTime? ExpiresOn { get; set; } = null;
    public DateTime? LastAccessedOn { get; set; } = null;
    public DateTime? CompletedOn { get; set; } = null;
    public decimal? ProgressPercentage { get; set; } = null;
    public bool? IsCompleted { get; set; } = null;
    public bool? CertificateIssued { get; set; } = null;
    public string? CertificateURL { get; set; } = null;
}
