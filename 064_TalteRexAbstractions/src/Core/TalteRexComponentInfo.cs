using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;

public class TalteRexComponentInfo
{
    /// <summary>APP, PLUGIN, PROVIDER or CORE.</summary>
    [JsonPropertyName("Type")]
    public string? Type { get; set; }

    [JsonPropertyName("Label")]
    public string? Label { get; set; }

    [JsonPropertyName("I18n")]
    public string? I18n { get; set; }

    [JsonPropertyName("Icon")]
    public string? Icon { get; set; }

    [JsonPropertyName("Media")]
    public string? Media { get; set; }

    [JsonPropertyName("RouteSlug")]
    public string? RouteSlug { get; set; }

    [JsonPropertyName("Tags")]
    public List<string> Tags { get; set; } = new();

    /// <summary>Available to every organization of the instance, whatever its plan.</summary>
    [JsonPropertyName("InstanceOnly")]
    public bool InstanceOnly { get; set; }
}
