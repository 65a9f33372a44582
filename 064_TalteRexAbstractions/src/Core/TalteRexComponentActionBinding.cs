using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;

/// <summary>
/// Describes a single callable surface for an action. Bindings are the component's
/// contract: they declare which protocol invokes the action, which user/credential
/// may invoke it, how inputs are mapped, and how the response is shaped.
/// </summary>
public class TalteRexComponentActionBinding
{
    /// <summary>
    /// The invocation protocol. Defaults to <c>RunAction</c>, which calls the action over the
    /// Workspace's in-process action pipe.
    /// </summary>
    [JsonPropertyName("Protocol")]
    public string Protocol { get; set; } = "RunAction";

    /// <summary>
    /// Authentication mode required by the caller. Defaults to <c>User</c> (a logged-in user).
    /// </summary>
    [JsonPropertyName("AuthMode")]
    public string AuthMode { get; set; } = "User";

    /// <summary>
    /// HTTP/route path (without leading slash) the binding listens on. Only meaningful when
    /// <see cref="Protocol"/> is an HTTP-style protocol; null for transport-only bindings.
    /// </summary>
    [JsonPropertyName("Route")]
    public string? Route { get; set; }

    /// <summary>
    /// HTTP method this binding accepts (GET, POST, PUT, DELETE, ANY). Null for non-HTTP bindings.
    /// </summary>
    [JsonPropertyName("Method")]
    public string? Method { get; set; }

    /// <summary>
    /// Topic/channel for non-HTTP bindings (e.g. MQTT, BROADCAST).
    /// </summary>
    [JsonPropertyName("Topic")]
    public string? Topic { get; set; }

    /// <summary>
    /// QoS hint for transport bindings (e.g. MQTT 0/1/2). Optional.
    /// </summary>
    [JsonPropertyName("QoS")]
    public int? QoS { get; set; }

    /// <summary>
    /// Key/value mapping from request properties into action inputs. Keys are input names,
    /// values are record-field paths (e.g. <c>"roomId" → "RouteParam:roomId"</c>).
    /// </summary>
    [JsonPropertyName("InputMapping")]
    public Dictionary<string, string>? InputMapping { get; set; } = [];

    /// <summary>
    /// How the action's response is shaped when the binding handles the call.
    /// One of <c>Json</c>, <c>Text</c>, <c>Binary</c>, <c>File</c>. Defaults to <c>Json</c>.
    /// </summary>
    [JsonPropertyName("ResponseMapping")]
    public string? ResponseMapping { get; set; } = "Json";

    /// <summary>
    /// Marks the binding as the canonical surface for the action. Components may declare
    /// multiple bindings; the one flagged <c>IsDefault</c> is used when the caller does not
    /// specifically request a protocol.
    /// </summary>
    [JsonPropertyName("IsDefault")]
    public bool IsDefault { get; set; } = false;
}
