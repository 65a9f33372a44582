/*
 * Describes one checkout line item, which can reference an existing price or product by id, or
 * carry its own name, description, amount and images, plus metadata.
 */
namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class PaymentLineItemModel {
    /// <summary>
    /// Reference an existing price (e.g. a Stripe price id)
    /// </summary>
    public string? PriceId { get; set; }
    /// <summary>
    /// Reference an existing product (e.g. a Stripe product id)
    /// </summary>
    public string? ProductId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public decimal? Amount { get; set; }
    /// <summary>
    /// Quantity starts at 1, so an item that never sets it carries a quantity of 1.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public List<string>? Images { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}
