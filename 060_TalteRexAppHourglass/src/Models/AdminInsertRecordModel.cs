/*
 * Holds a collection name and a map of field names to values; both may be null.
 */
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class AdminInsertRecordModel
{
    public string? Collection { get; set; }
    public Dictionary<string, object?>? Data { get; set; }
}
