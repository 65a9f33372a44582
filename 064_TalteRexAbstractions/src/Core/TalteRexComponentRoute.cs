/*
 * Maps a route path to a cluster name, both defaulting to empty strings and serialized under
 * lowercase JSON names.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core
{
    public class TalteRexComponentRoute
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";
        [JsonPropertyName("cluster")]
        public string Cluster { get; set; } = "";
    }
}
