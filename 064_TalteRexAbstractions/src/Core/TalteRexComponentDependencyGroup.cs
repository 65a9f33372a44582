/*
 * Lists dependency references separately for plugins and providers; both lists start empty instead
 * of null.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;
public class TalteRexComponentDependencyGroup
{
    [JsonPropertyName("Plugins")]
    public List<TalteRexComponentDependencyReference> Plugins { get; set; } = [];

    [JsonPropertyName("Providers")]
    public List<TalteRexComponentDependencyReference> Providers { get; set; } = [];
}
