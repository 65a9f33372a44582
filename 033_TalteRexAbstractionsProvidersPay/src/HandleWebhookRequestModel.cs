/*
 * Holds a raw webhook payload string (default empty) with an optional signature and options, the
 * kind of input HandleWebhook receives as an object.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class HandleWebhookRequestModel
{
    public string? Plugin { get; set; }
    public string Payload { get; set; } = "";
    public string? Signature { get; set; }
    public Dictionary<string, object>? Options { get; set; }
}
