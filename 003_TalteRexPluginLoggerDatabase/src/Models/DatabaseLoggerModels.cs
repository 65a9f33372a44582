/*
 * Request bodies of the database logger's actions: list logs (paging and filter text), delete one
 * log, delete several logs.
 */
namespace TalteRex.Plugin.Logger.Database.Models
{
    public class GetDatabaseLogsModel
    {
        public string? FilterText { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
    }

    public class DeleteDatabaseLogsModel
    {
        public Guid? Id { get; set; }
    }

    public class DeleteDatabaseLogsByIdsModel
    {
        public List<Guid> Ids { get; set; } = [];
    }
}
