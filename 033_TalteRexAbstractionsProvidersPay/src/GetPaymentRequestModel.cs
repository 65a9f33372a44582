/*
 * Carries an optional Plugin string, the payment id to look up, and options that match
 * GetPayment's parameters.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class GetPaymentRequestModel
{
    public string? Plugin { get; set; }
    public string PaymentId { get; set; } = "";
    public Dictionary<string, object>? Options { get; set; }
}
