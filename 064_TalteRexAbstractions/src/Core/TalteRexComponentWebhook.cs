using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;

public class TalteRexComponentWebhook
{
    [JsonPropertyName("Name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("Action")]
    public string Action { get; set; } = "";

    [JsonPropertyName("ExecutionOrder")]
    public int ExecutionOrder { get; set; }

    /// <summary>Event payload key -> action data key; empty passes the payload on as it is.</summary>
    [JsonPropertyName("InputMapping")]
    public Dictionary<string, string> InputMapping { get; set; } = new();

    /// <summary>Reachable through RunWebhook only, not over POST /core/webhook/{hookName}.</summary>
    [JsonPropertyName("InternalOnly")]
    public bool InternalOnly { get; set; }

    /// <summary>The declaring component; set by the host when it reads the manifest.</summary>
    [JsonPropertyName("ComponentCode")]
    public string ComponentCode { get; set; } = "";
}
