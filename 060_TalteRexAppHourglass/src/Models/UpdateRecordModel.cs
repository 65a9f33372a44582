/*
 * Names a collection and a record Guid, with a nullable map of field values.
 */
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class UpdateRecordModel
{
    public string? Collection { get; set; }
    public Guid Id { get; set; }
    public Dictionary<string, object?>? Data { get; set; }
}
