/*
 * Describes a whole collection as read from JSON: name, binding, attributes, foreign collections,
 * indexes, display information and tags. ForeignCollections reads and writes the JSON key
 * AddForeignCollections, so the property name and the key differ.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Providers.Database;

public class CollectionDefinition
{
    [JsonPropertyName("Name")] public string Name { get; set; } = null!;
    [JsonPropertyName("Binding")] public string? Binding { get; set; } = null!;
    [JsonPropertyName("Attributes")] public List<AttributeInfo>? Attributes { get; set; } = null!;
    [JsonPropertyName("AddForeignCollections")] public List<AddForeignCollections>? ForeignCollections { get; set; } = null!;
    [JsonPropertyName("Indexes")] public List<CollectionIndex>? Indexes { get; set; }
    [JsonPropertyName("Information")] public CollectionInformation? Information { get; set; }
    [JsonPropertyName("Tags")] public string? Tags { get; set; }
}
