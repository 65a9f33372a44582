/*
 * Carries an optional Plugin string, the payment id to cancel, and pass-through options that match
 * CancelPayment's parameters.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class CancelPaymentRequestModel
{
    public string? Plugin { get; set; }
    public string PaymentId { get; set; } = "";
    public Dictionary<string, object>? Options { get; set; }
}
