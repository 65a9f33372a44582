/*
 * Query payload in which filter text, page size and page may each be null.
 */
namespace TalteRex.App.Audit.Models
{
    public class GetAuditLogsModel
    {
        public string? FilterText { get; set; }
        public int? PageSize { get; set; }
        public int? Page { get; set; }
    }
}
