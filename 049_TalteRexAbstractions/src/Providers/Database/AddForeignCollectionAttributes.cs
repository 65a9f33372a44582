/*
 * Pairs one foreign collection attribute, ForeignName, with an OutputName; both serialize under
 * JSON keys equal to their property names.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Providers.Database;

public class AddForeignCollectionAttributes
{
    [JsonPropertyName("ForeignName")] public string ForeignName { get; set; } = null!;
    [JsonPropertyName("OutputName")] public string OutputName { get; set; } = null!;
}
