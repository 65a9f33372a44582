/*
 * Names the payment to refund, with a nullable Amount and Reason so either can be left unset, plus
 * pass-through options.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class RefundPaymentRequestModel
{
    public string? Plugin { get; set; }
    public string PaymentId { get; set; } = "";
    public decimal? Amount { get; set; }
    public string? Reason { get; set; }
    public Dictionary<string, object>? Options { get; set; }
}
