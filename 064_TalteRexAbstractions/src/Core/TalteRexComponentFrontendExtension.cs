/*
 * Frontend extension entry whose JSON names are lowercase, matching its property names exactly:
 * placement fields id, target, position, index, component and size, plus untyped data and optional
 * meta.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;
public class TalteRexComponentFrontendExtension
{
    [JsonPropertyName("id")]
    public string id { get; set; } = "";

    [JsonPropertyName("target")]
    public string target { get; set; } = "";

    [JsonPropertyName("position")]
    public string position { get; set; } = "";

    /// <summary>
    /// index is stored as a string, so a JSON number here fails to read.
    /// </summary>
    [JsonPropertyName("index")]
    public string index { get; set; } = "";

    [JsonPropertyName("component")]
    public string component { get; set; } = "";

    [JsonPropertyName("size")]
    public string size { get; set; } = "";

    [JsonPropertyName("data")]
    public object? data { get; set; }

    [JsonPropertyName("meta")]
    public TalteRexComponentFrontendExtensionMeta? meta { get; set; }
}
