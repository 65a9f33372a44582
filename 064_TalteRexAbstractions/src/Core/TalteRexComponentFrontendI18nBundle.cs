/*
 * Named set of string resources as a two-level string map; Name has no explicit JSON name.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;

public class TalteRexComponentFrontendI18nBundle
{
    public string Name { get; set; } = "";

    [JsonPropertyName("Resources")]
    public Dictionary<string, Dictionary<string, string>> Resources { get; set; } = [];
}
