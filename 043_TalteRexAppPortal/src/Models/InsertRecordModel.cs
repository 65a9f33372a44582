/*
 * Request body holding a record's fields as name-to-value pairs, where a value may be null.
 */
namespace TalteRex.App.Portal.Models;

public class InsertRecordModel
{
    public Dictionary<string, object?> Data { get; set; } = null!;
}
