/*
 * Optional display and policy metadata for a collection, all held as strings: label, icon, I18n,
 * cache, lookup attribute, excluded attributes, component, user access, and isolation with its
 * reason. Every property stays null when its JSON key is absent, so each consumer parses and
 * defaults these values itself.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Providers.Database;

public class CollectionInformation
{
    [JsonPropertyName("Label")] public string? Label { get; set; }
    [JsonPropertyName("Icon")] public string? Icon { get; set; }
    [JsonPropertyName("I18n")] public string? I18n { get; set; }
    [JsonPropertyName("Cache")] public string? Cache { get; set; }
    [JsonPropertyName("LookupAttribute")] public string? LookupAttribute { get; set; }
    [JsonPropertyName("ExcludeAttributesInGet")] public string? ExcludeAttributesInGet { get; set; }
    [JsonPropertyName("Component")] public string? Component { get; set; }
    [JsonPropertyName("UserAccess")] public string? UserAccess { get; set; }

    [JsonPropertyName("Isolation")] public string? Isolation { get; set; }

    [JsonPropertyName("IsolationReason")] public string? IsolationReason { get; set; }
}
