/*
 * Payload holding a nullable list of Guids; null is allowed.
 */
namespace TalteRex.App.Audit.Models
{
    public class DeleteAuditLogsByIdsModel
    {
        public List<Guid>? Ids { get; set; }
    }
}
