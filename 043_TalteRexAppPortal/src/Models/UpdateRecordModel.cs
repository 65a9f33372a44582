/*
 * Request body naming a collection, the id of the record to update and its new field values.
 */
namespace TalteRex.App.Portal.Models;

public class UpdateRecordModel
{
    public string? Collection { get; set; }
    public Guid Id { get; set; }
    public Dictionary<string, object?>? Data { get; set; }
}
