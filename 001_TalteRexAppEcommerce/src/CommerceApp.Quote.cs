/*
 * QuoteAsync prices an order request without saving it. It checks each item against stored product
 * and variant records and builds one order line per item, then checks stock for all lines in one
 * call. It then adds coupon and manual discounts, spreads the discount over the lines, and adds
 * shipping and tax to reach the grand total. Feature flags in settings (Inventory, Addons,
 * Coupons, Shipping, Taxes) turn steps on or off. The steps must run in this order: the discount
 * split needs the Subtotal, free shipping compares against the discounted subtotal, and line tax
 * uses each line's discount.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;
using TalteRex.App.Ecommerce.Services;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    public async Task<OrderQuote> QuoteAsync(CreateOrderModel request, StoreSettings settings)
    {
        // Items with a quantity of zero or less, or with an empty product id, are dropped without
        // error. A null list becomes empty, so it ends in ORDER_EMPTY.
        List<OrderItemInput> items = request.Items?.Where(i => i.Quantity > 0 && i.ProductId != Guid.Empty).ToList() ?? [];
        if (items.Count == 0) throw Fail(ErrorCodes.Get().CommerceApp().ORDER_EMPTY);

        OrderQuote quote = new();
        bool checkInventory = settings.Has("Inventory");

        foreach (OrderItemInput input in items)
        {
            Dictionary<string, object?>? product = await FindById(CommerceSchema.Products, input.ProductId);
            if (product == null) throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND);
            string name = CommerceJson.ToText(CommerceRecords.Get(product, "Name")) ?? "";
            if (CommerceJson.ToText(CommerceRecords.Get(product, "Status")) == "Archived") throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_AVAILABLE, name);

            Dictionary<string, object?>? variant = null;
            // A product with variants needs a variant id, and that variant's Product must be this
            // product. A missing IsActive counts as active.
            if (CommerceJson.ToBool(CommerceRecords.Get(product, "HasVariants"))) {
                if (input.VariantId == null) throw Fail(ErrorCodes.Get().CommerceApp().VARIANT_NOT_FOUND, name);
                variant = await FindById(CommerceSchema.Variants, input.VariantId.Value);
                bool valid = variant != null && CommerceJson.ToGuid(CommerceRecords.Get(variant, "Product")) == input.ProductId;
                if (!valid) throw Fail(ErrorCodes.Get().CommerceApp().VARIANT_NOT_FOUND, name);
                if (!CommerceJson.ToBool(CommerceRecords.Get(variant, "IsActive"), true)) throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_AVAILABLE, $"{name} ({CommerceRecords.Get(variant, "Title")})");
            }

            // MinOrderQty is raised to at least 1, and a MaxOrderQty of 0 or missing means there
            // is no upper limit. For example, with min 2 and max 0, quantity 1 fails and quantity
            // 500 passes.
            int minQty = Math.Max(1, CommerceJson.ToInt(CommerceRecords.Get(product, "MinOrderQty"), 1));
            int maxQty = CommerceJson.ToInt(CommerceRecords.Get(product, "MaxOrderQty"), 0);
            if (input.Quantity < minQty || (maxQty > 0 && input.Quantity > maxQty)) throw Fail(ErrorCodes.Get().CommerceApp().QUANTITY_NOT_ALLOWED, name);

            // The variant is priced first with -1 as the fallback. A negative result, or having no
            // variant, falls back to the product price with 0 as its default.
            decimal basePrice = variant == null ? -1 : EffectivePrice(variant, -1);
            if (basePrice < 0) basePrice = EffectivePrice(product, 0);

            decimal addonsPrice = 0;
            List<Dictionary<string, object?>> pricedAddons = [];
            if (settings.Has("Addons")) {
                (addonsPrice, pricedAddons) = PriceAddons(product, input.Addons, name);
            }

            List<object?>? images = CommerceRecords.Get(product, "Images") as List<object?>;
            // The variant's Image is used first. Otherwise the first product image that yields
            // text is used, taking Url from dictionary entries and converting other entries
            // directly.
            string? image = CommerceJson.ToText(variant != null ? CommerceRecords.Get(variant, "Image") : null)
                ?? (images == null ? null : images.Select(i => i is Dictionary<string, object?> e ? CommerceJson.ToText(e.GetValueOrDefault("Url")) : CommerceJson.ToText(i)).FirstOrDefault(i => i != null));
            // A data: URI is dropped to null rather than replaced by another image.
            if (image != null && image.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) image = null;

            // Taxable defaults to true. TracksStock is true only when Inventory is on, the product
            // tracks inventory and it does not allow backorder.
            quote.Lines.Add(new OrderLine {
                ProductId = input.ProductId,
                VariantId = variant == null ? null : CommerceRecords.Id(variant),
                Name = name,
                Sku = CommerceJson.ToText(variant != null ? CommerceRecords.Get(variant, "Sku") : null) ?? CommerceJson.ToText(CommerceRecords.Get(product, "Sku")),
                VariantTitle = variant == null ? null : CommerceJson.ToText(CommerceRecords.Get(variant, "Title")),
                Image = image,
                Quantity = input.Quantity,
                UnitPrice = Money(basePrice),
                AddonsPrice = Money(addonsPrice),
                Addons = pricedAddons,
                Taxable = CommerceJson.ToBool(CommerceRecords.Get(product, "IsTaxable"), true),
                TracksStock = checkInventory && CommerceJson.ToBool(CommerceRecords.Get(product, "TrackInventory"), false) && !CommerceJson.ToBool(CommerceRecords.Get(product, "AllowBackorder"), false)
            });
        }

        // Stock is checked only after every line has passed validation and pricing.
        await EnsureStock(quote.Lines.Select(l => (l.ProductId, l.VariantId, l.Quantity, l.TracksStock)).ToList(), settings);
        quote.Subtotal = Money(quote.Lines.Sum(l => l.Gross));

        // discounts: coupon + manual
        decimal discount = 0;
        bool freeShipping = false;
        // A coupon applies only when the code converts to non-null text and Coupons is on. Its
        // free-shipping flag is used later in the shipping step.
        if (CommerceJson.ToText(request.CouponCode) != null && settings.Has("Coupons")) {
            (Dictionary<string, object?>? coupon, decimal discountAmount, bool free) = await ResolveCoupon(request.CouponCode, quote.Subtotal);
            discount += discountAmount;
            freeShipping = free;
            quote.CouponCode = CommerceJson.ToText(CommerceRecords.Get(coupon, "Code"));
            quote.CouponId = CommerceRecords.Id(coupon);
        }
        if (request.ManualDiscount is > 0) discount += request.ManualDiscount.Value;
        // The discount is capped at the subtotal. For example, a subtotal of 50 with a coupon of
        // 40 and a manual discount of 20 gives 50.
        quote.Discount = Money(Math.Min(discount, quote.Subtotal));

        // allocate the order discount across lines (proportional to gross)
        decimal allocated = 0;
        for (int i = 0; i < quote.Lines.Count; i++) {
            OrderLine line = quote.Lines[i];
            // Each line gets a share in proportion to its gross, and the last line takes the
            // remainder so the shares add up exactly to quote.Discount. For example, with a
            // discount of 10 over three lines of gross 10, the first two get Money(10*10/30) and
            // the last gets 10 minus their sum.
            line.Discount = i == quote.Lines.Count - 1 ? quote.Discount - allocated : quote.Subtotal == 0 ? 0 : Money(quote.Discount * line.Gross / quote.Subtotal);
            allocated += line.Discount;
        }

        // shipping
        decimal shipping = 0;
        bool shippingTaxable = false;
        if (request.ShippingMethodId != null && settings.Has("Shipping")) {
            // A missing method throws RECORD_NOT_FOUND and an inactive method throws
            // DATA_NOT_VALID.
            Dictionary<string, object?> method = await FindById(CommerceSchema.ShippingMethods, request.ShippingMethodId.Value) ?? throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, "ShippingMethod");
            if (!CommerceJson.ToBool(CommerceRecords.Get(method, "IsActive"), true)) throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, "ShippingMethod");
            quote.ShippingMethodName = CommerceJson.ToText(CommerceRecords.Get(method, "Name"));

            decimal rate = CommerceJson.ToDecimal(CommerceRecords.Get(method, "Rate"));
            decimal freeAbove = CommerceJson.ToDecimal(CommerceRecords.Get(method, "FreeAbove"));
            // Shipping is free with a free-shipping coupon, or when FreeAbove is above 0 and the
            // subtotal after discount reaches it. For example, with FreeAbove 100, subtotal 120
            // and discount 25, the total is 95, so the rate is charged.
            shipping = freeShipping || (freeAbove > 0 && quote.Subtotal - quote.Discount >= freeAbove) ? 0 : rate;
        }
        quote.Shipping = Money(shipping);

        // tax
        decimal taxRate = settings.DefaultTaxRate;
        // The first active rate marked IsDefault is chosen, otherwise the first active rate. With
        // no active rates, DefaultTaxRate stays, but when Taxes is off the rate is 0.
        if (settings.Has("Taxes")) {
            List<Dictionary<string, object?>> rates = (await Query(CommerceSchema.TaxRates)).Where(r => CommerceJson.ToBool(CommerceRecords.Get(r, "IsActive"), true)).ToList();
            Dictionary<string, object?>? chosen = rates.FirstOrDefault(r => CommerceJson.ToBool(CommerceRecords.Get(r, "IsDefault"))) ?? rates.FirstOrDefault();
            if (chosen != null) {
                taxRate = CommerceJson.ToDecimal(CommerceRecords.Get(chosen, "Rate"));
                shippingTaxable = CommerceJson.ToBool(CommerceRecords.Get(chosen, "AppliesToShipping"));
            }
        } else {
            taxRate = 0;
        }
        quote.TaxRate = taxRate;
        quote.TaxIncluded = settings.PricesIncludeTax;

        // The rate is a percentage. For example, net 110 at 10 gives included tax 110 - 110/1.1 =
        // 10 with total 110, or added tax 11 with total 121.
        decimal taxShare = taxRate / 100;
        foreach (OrderLine line in quote.Lines) {
            decimal net = line.Gross - line.Discount;
            if (!line.Taxable || taxRate <= 0) line.Tax = 0;
            else line.Tax = Money(settings.PricesIncludeTax ? net - net / (1 + taxShare) : net * taxShare);
            line.Total = Money(net + (settings.PricesIncludeTax ? 0 : line.Tax));
        }
        // Shipping tax uses the same formula when the chosen rate applies to shipping. It goes
        // into quote.Tax but not into any line.
        decimal shippingTax = shippingTaxable && taxRate > 0 ? Money(settings.PricesIncludeTax ? quote.Shipping - quote.Shipping / (1 + taxShare) : quote.Shipping * taxShare) : 0;
        quote.Tax = Money(quote.Lines.Sum(l => l.Tax) + shippingTax);
        // Tax is added only when prices exclude it, because included tax is already part of the
        // subtotal and shipping.
        quote.GrandTotal = Money(quote.Subtotal - quote.Discount + quote.Shipping + (settings.PricesIncludeTax ? 0 : quote.Tax));

        return quote;
    }
}
