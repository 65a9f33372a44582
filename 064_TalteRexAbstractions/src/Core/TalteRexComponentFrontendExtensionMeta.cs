/*
 * Display metadata for a frontend extension: label, i18n, icon and index strings, lowercase in
 * JSON and empty by default.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;
public class TalteRexComponentFrontendExtensionMeta
{
    [JsonPropertyName("label")]
    public string label { get; set; } = "";

    [JsonPropertyName("i18n")]
    public string i18n { get; set; } = "";

    [JsonPropertyName("icon")]
    public string icon { get; set; } = "";

    [JsonPropertyName("index")]
    public string index { get; set; } = "";
}
