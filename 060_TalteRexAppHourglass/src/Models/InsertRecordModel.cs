/*
 * Holds a nullable collection name and a nullable map of field values, the same shape as the admin
 * insert model.
 */
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class InsertRecordModel
{
    public string? Collection { get; set; }
    public Dictionary<string, object?>? Data { get; set; }
}
