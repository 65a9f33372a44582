/*
 * Carries one Enrollment Guid, which is Guid.Empty if the caller leaves it unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class IssueCourseCertificateModel
    {
        public Guid Enrollment { get; set; }
    }
}
