/*
 * Names one certificate by identifier, with an optional reason for revoking it.
 */
namespace TalteRex.App.Courses.Models
{
    public class RevokeCertificateModel
    {
        public Guid Id { get; set; }
        public string? RevokedReason { get; set; }
    }
}
