/*
 * Models a checkout request as a list of line items plus order-level description, order id, return
 * URLs and metadata.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

/// <summary>
/// Every identifying and pricing field on a line item is nullable, so the model itself does not
/// require either a price id or a name and amount.
/// </summary>
public class PaymentLineItemModel
{
    public string? PriceId { get; set; }
    public string? ProductId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public decimal? Amount { get; set; }
    /// <summary>
    /// Quantity defaults to 1, so leaving it unset gives one unit rather than zero.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public List<string>? Images { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}

public class CreatePaymentRequestModel
{
    public string? Plugin { get; set; }
    /// <summary>
    /// LineItems starts as an empty list, never null, so a caller can add to it directly.
    /// </summary>
    public List<PaymentLineItemModel> LineItems { get; set; } = new();
    public string? Description { get; set; }
    public string? OrderId { get; set; }
    /// <summary>
    /// Currency defaults to the lowercase code "usd" whenever the caller leaves it unset.
    /// </summary>
    public string Currency { get; set; } = "usd";
    public string? SuccessUrl { get; set; }
    public string? CancelUrl { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}
