/*
 * Describes one policy entry as a resource type, a resource name and an action, each bound to its
 * same-named JSON property.
 */
using System;
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core
{
    public class TalteRexComponentPolicy
    {
        [JsonPropertyName("ResourceType")]
        public string ResourceType { get; set; }
        [JsonPropertyName("ResourceName")]
        public string ResourceName { get; set; }
        [JsonPropertyName("Action")]
        public string Action { get; set; }
    }
}
