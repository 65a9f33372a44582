/*
 * Names a collection to read lookups from and adds optional select settings; both are nullable.
 */
using TalteRex.Abstractions.Core;
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class GetLookupModel
{
    public string? Collection { get; set; }
    public SelectSettings? SelectSettings { get; set; }
}
