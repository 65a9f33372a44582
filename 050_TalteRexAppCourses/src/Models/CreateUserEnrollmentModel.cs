/*
 * Links a user Guid to a course Guid, with optional dates, progress, completion and certificate
 * fields.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class CreateUserEnrollmentModel
    {
        public Guid User { get; set; }
        public Guid Course { get; set; }
        public DateTime? EnrolledOn { get; set; }
        public DateTime? ExpiresOn { get; set; }
        public DateTime? LastAccessedOn { get; set; }
        public DateTime? CompletedOn { get; set; }
        /// <summary>
        /// Nullable decimal; no range check happens in this class.
        /// </summary>
        public decimal? ProgressPercentage { get; set; }
        public bool? IsCompleted { get; set; }
        public bool? CertificateIssued { get; set; }
        public string? CertificateURL { get; set; }
    }
}
