/*
 * Manifest entry for one backend action, with System.Text.Json names fixed to the property names.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;

public class TalteRexComponentAction
{
    [JsonPropertyName("Name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("Public")]
    public bool Public { get; set; } = false;

    /// <summary>
    /// Read-only alias of Public, excluded from JSON so the flag is serialized once.
    /// </summary>
    [JsonIgnore]
    public bool IsPublic => Public;

    [JsonPropertyName("MainFile")]
    public string MainFile { get; set; } = "";

    [JsonPropertyName("Function")]
    public string Function { get; set; } = "";

    [JsonPropertyName("AssemblyName")]
    public string AssemblyName { get; set; } = "";

    /// <summary>
    /// Starts empty rather than null, so callers can enumerate bindings without a null check.
    /// </summary>
    [JsonPropertyName("Bindings")]
    public List<TalteRexComponentActionBinding> Bindings { get; set; } = [];

    [JsonPropertyName("Authorization")]
    public TalteRexComponentAuthorization? Authorization { get; set; }
}
