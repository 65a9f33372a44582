/*
 * The priced form of an order before it is written: one OrderLine per cart item and the order's
 * totals. QuoteAsync fills it; PreviewOrder, the cart and CreateOrder read it through Describe,
 * whose keys match the Orders and OrderItems columns.
 */
namespace TalteRex.App.Ecommerce.Services;

public sealed class OrderLine
{
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public string Name { get; set; } = "";
    public string? Sku { get; set; }
    public string? VariantTitle { get; set; }
    public string? Image { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal AddonsPrice { get; set; }
    public List<Dictionary<string, object?>> Addons { get; set; } = [];
    public bool Taxable { get; set; }
    public bool TracksStock { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }

    /// <summary>The line before discount and tax: unit price plus add-ons, times the quantity.</summary>
    public decimal Gross => (UnitPrice + AddonsPrice) * Quantity;

    public Dictionary<string, object?> Describe() => new()
    {
        ["ProductId"] = ProductId,
        ["VariantId"] = VariantId,
        ["Name"] = Name,
        ["Sku"] = Sku,
        ["VariantTitle"] = VariantTitle,
        ["Image"] = Image,
        ["Quantity"] = Quantity,
        ["UnitPrice"] = UnitPrice,
        ["AddonsPrice"] = AddonsPrice,
        ["Addons"] = Addons,
        ["Discount"] = Discount,
        ["Tax"] = Tax,
        ["Total"] = Total,
    };
}

public sealed class OrderQuote
{
    public List<OrderLine> Lines { get; } = [];
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public string? CouponCode { get; set; }
    public Guid? CouponId { get; set; }
    public string? ShippingMethodName { get; set; }
    public decimal Shipping { get; set; }
    public decimal TaxRate { get; set; }
    public bool TaxIncluded { get; set; }
    public decimal Tax { get; set; }
    public decimal GrandTotal { get; set; }

    public Dictionary<string, object?> Describe() => new()
    {
        ["Items"] = Lines.Select(l => l.Describe()).ToList(),
        ["Subtotal"] = Subtotal,
        ["DiscountTotal"] = Discount,
        ["CouponCode"] = CouponCode,
        ["ShippingMethod"] = ShippingMethodName,
        ["ShippingTotal"] = Shipping,
        ["TaxRate"] = TaxRate,
        ["TaxIncluded"] = TaxIncluded,
        ["TaxTotal"] = Tax,
        ["GrandTotal"] = GrandTotal,
    };
}
