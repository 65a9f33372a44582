/*
 * Recursive frontend route: a path, an element name, and optional child routes of the same type,
 * null when absent.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;
public class TalteRexComponentFrontendRoute
{
    [JsonPropertyName("path")]
    public string path { get; set; } = "";

    [JsonPropertyName("element")]
    public string element { get; set; } = "";

    [JsonPropertyName("children")]
    public List<TalteRexComponentFrontendRoute>? children { get; set; }
}
