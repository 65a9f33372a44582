/*
 * Carries the session id used for verification, an optional TransactionId that the plugin's
 * VerifyPayment parameters do not take, and options.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;
public class VerifyPaymentRequestModel
{
    public string? Plugin { get; set; }
    public string SessionId { get; set; } = "";
    public string? TransactionId { get; set; }
    public Dictionary<string, object>? Options { get; set; }
}
