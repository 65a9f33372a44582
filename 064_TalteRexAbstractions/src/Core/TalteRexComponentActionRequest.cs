/*
 * Request naming one action with an untyped payload and an integer Order that defaults to zero.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;

public class TalteRexComponentActionRequest
{
    [JsonPropertyName("Action")]
    public string Action { get; set; } = "";

    [JsonPropertyName("Data")]
    public object? Data { get; set; }

    [JsonPropertyName("Order")]
    public int Order { get; set; } = 0;
}
