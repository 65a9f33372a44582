/*
 * Pairs a Guid Id with a VerificationUrl string; neither has an initializer.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCertificatePdfModel
    {
        public Guid Id { get; set; }
        public string VerificationUrl { get; set; }
    }
}
