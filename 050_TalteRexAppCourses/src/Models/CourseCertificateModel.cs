/*
 * Describes one course certificate: ids for the user, course and optional instructor, display
 * strings, issue and revocation dates, and course credit and duration.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class CourseCertificateModel
    {
        public Guid Id { get; set; }
        public Guid User { get; set; }
        public Guid Course { get; set; }
        public string RecipientName { get; set; } = string.Empty;
        public string CourseTitle { get; set; } = string.Empty;
        public string CourseSlug { get; set; } = string.Empty;
        public string InstructorName { get; set; } = string.Empty;
        public Guid? Instructor { get; set; }
        public Guid? InstructorSignatureId { get; set; }
        public DateTime? IssuedOn { get; set; }
        public DateTime? RevokedOn { get; set; }
        public string? RevokedReason { get; set; }
        /// <summary>
        /// Revocation depends only on RevokedOn, so setting RevokedReason alone leaves IsRevoked
        /// false.
        /// </summary>
        public bool IsRevoked => RevokedOn.HasValue;
        public int Credits { get; set; }
        public int DurationValue { get; set; }
        /// <summary>
        /// Duration is kept as a number plus a unit string, as in the draft details.
        /// </summary>
        public string DurationUnit { get; set; } = string.Empty;
    }
}
