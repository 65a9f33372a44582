/*
 * Payload model holding a single Guid Id for one audit log.
 */
namespace TalteRex.App.Audit.Models
{
    public class DeleteAuditLogModel
    {
        public Guid Id { get; set; }
    }
}
