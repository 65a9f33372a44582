/*
 * Splits dependency declarations into mandatory and optional groups, each created empty by default
 * so neither starts null.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;
public class TalteRexComponentDependencies
{
    [JsonPropertyName("Mandatory")]
    public TalteRexComponentDependencyGroup Mandatory { get; set; } = new();

    [JsonPropertyName("Optional")]
    public TalteRexComponentDependencyGroup Optional { get; set; } = new();
}
