/*
 * Describes one action as exposed to the frontend, pairing the target action name with
 * documentation: description, optional protocol and route, input and output interface names, and
 * examples.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;
public class TalteRexComponentFrontendAction
{
    [JsonPropertyName("Name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("Action")]
    public string Action { get; set; } = "";

    [JsonPropertyName("Description")]
    public string Description { get; set; } = "";

    /// <summary>
    /// Protocol and Route stay null when the manifest omits them, while the input Example starts as
    /// an empty object rather than null.
    /// </summary>
    [JsonPropertyName("Protocol")]
    public string? Protocol { get; set; }

    [JsonPropertyName("Route")]
    public string? Route { get; set; }

    // Interface to use for input
    [JsonPropertyName("InputInterface")]
    public string InputInterface { get; set; } = "";

    // Input Example
    [JsonPropertyName("Example")]
    public object Example { get; set; } = new();

    // Response Type
    [JsonPropertyName("ResponseType")]
    public string? ResponseType { get; set; }

    // Interface to use for output
    [JsonPropertyName("OutputInterface")]
    public string? OutputInterface { get; set; }

    // Output Example
    [JsonPropertyName("OutputExample")]
    public object? OutputExample { get; set; }


}
