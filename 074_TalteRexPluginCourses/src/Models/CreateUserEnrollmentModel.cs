/*
 * Enrollment of one User in one Course. Every date, progress and certificate field is optional,
 * and nothing here keeps IsCompleted, CompletedOn and ProgressPercentage consistent with each
 * other.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateUserEnrollmentModel
    {
        public Guid User { get; set; }
        public Guid Course { get; set; }
        public DateTime? EnrolledOn { get; set; }
        public DateTime? ExpiresOn { get; set; }
        public DateTime? LastAccessedOn { get; set; }
        public DateTime? CompletedOn { get; set; }
        public decimal? ProgressPercentage { get; set; }
        public bool? IsCompleted { get; set; }
        public bool? CertificateIssued { get; set; }
        public string CertificateURL { get; set; }
    }
}
