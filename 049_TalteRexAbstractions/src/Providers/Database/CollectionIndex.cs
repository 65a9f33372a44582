/*
 * Attributes starts as an empty list, while Descending starts null until it is set or
 * deserialized, so code reading Descending has to handle null; IsUnique defaults to false.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Providers.Database;

/// <summary>
/// A composite or single-attribute index definition. Carried on a
/// <see cref="CollectionDefinition"/>.
/// </summary>
public class CollectionIndex
{
    [JsonPropertyName("Name")] public string Name { get; set; } = null!;

    // Attributes the index covers, in column order.
    [JsonPropertyName("Attributes")] public List<string> Attributes { get; set; } = new();

    [JsonPropertyName("IsUnique")] public bool IsUnique { get; set; }

    [JsonPropertyName("Descending")] public List<string> Descending { get; set; } = null!;
}
