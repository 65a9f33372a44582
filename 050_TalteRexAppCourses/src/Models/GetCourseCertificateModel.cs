/*
 * Carries a single course Guid, which reads as Guid.Empty when unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseCertificateModel
    {
        public Guid Course { get; set; }
    }
}
