/*
 * Describes an action a component exposes: its name, whether it is public, where its code lives,
 * and its bindings.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core
{
  public class TalteRexComponentAction
  {
    [JsonPropertyName("Name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("Public")]
    public bool Public { get; set; }

    /// <summary>
    /// Mirrors Public and is left out of JSON, so only "Public" is written.
    /// </summary>
    [JsonIgnore]
    public bool IsPublic => Public;

    [JsonPropertyName("MainFile")]
    public string MainFile { get; set; } = "";

    [JsonPropertyName("Function")]
    public string Function { get; set; } = "";

    [JsonPropertyName("AssemblyName")]
    public string AssemblyName { get; set; } = "";

    [JsonPropertyName("Bindings")]
    public List<TalteRexComponentActionBinding> Bindings { get; set; } = [];
  }
}
