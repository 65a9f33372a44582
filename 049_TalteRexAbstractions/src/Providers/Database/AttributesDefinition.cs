/*
 * Serializable bundle of an optional name, attribute list and description dictionaries; every
 * property is nullable, so absent JSON keys deserialize to null.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Providers.Database;

public class AttributesDefinition
{
    [JsonPropertyName("Name")] public string? Name { get; set; }
    [JsonPropertyName("Attributes")] public List<AttributeInfo>? Attributes { get; set; }
    [JsonPropertyName("Descriptions")] public List<Dictionary<string, string>>? Descriptions { get; set; }
}
