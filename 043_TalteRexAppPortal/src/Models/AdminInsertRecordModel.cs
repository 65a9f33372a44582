/*
 * Request body naming a collection and the field values of the record to insert.
 */
namespace TalteRex.App.Portal.Models;

public class AdminInsertRecordModel
{
    public string? Collection { get; set; }
    public Dictionary<string, object?>? Data { get; set; }
}
