/*
 * Names a collection and a record Guid; Collection starts as an empty string rather than null.
 */
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class DeleteRecordModel
{
    public string Collection { get; set; } = string.Empty;
    public Guid Id { get; set; }
}
