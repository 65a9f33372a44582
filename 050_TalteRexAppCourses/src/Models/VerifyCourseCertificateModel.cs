/*
 * Holds the single certificate identifier to verify.
 */
namespace TalteRex.App.Courses.Models
{
    public class VerifyCourseCertificateModel
    {
        public Guid Id { get; set; }
    }
}
