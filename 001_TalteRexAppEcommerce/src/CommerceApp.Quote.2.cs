/*
 * Turns a create-order request into a fully priced OrderQuote without saving anything, failing
 * through Fail with an error code on the first invalid item, variant, quantity or shipping method.
 * Each cart item is looked up with FindById and becomes an OrderLine, and the lines are checked
 * together by EnsureStock. Coupon and manual discounts are then capped and spread over the lines.
 * Shipping and the tax rate are chosen next, and per-line tax and the header totals are computed
 * last. Discounts must be settled before the free-shipping check and before tax, because both work
 * on the discounted net amounts.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp(string key, WorkspaceApp app, ITalteRexAppBaseConnection connection, ILogger<ITalteRexAppBase> logger)
    : TalteRexAppBase(key, app, connection, logger), ICommerceApp
{

    #region Order pipeline building blocks
    //The pipeline runs these stages in order:
    //normalize input -> resolve catalog lines (product/variant, prices, stock, add-ons) -> stock check ->
    //subtotal -> coupon -> manual discount -> proration -> shipping -> tax -> totals.

    //Resolve every cart item against the catalog into an order line.
    private async Task<OrderQuote> ResolveOrderQuote(CreateOrderModel request, StoreSettings settings)
    {
        // A null Items list counts as empty; lines with zero or negative quantity or an empty
        // ProductId are dropped before any lookup.
        List<OrderItemInput> items = (request.Items ?? []).Where(i => i.Quantity > 0 && i.ProductId != Guid.Empty).ToList();
        if (items.Count == 0)
            throw Fail(ErrorCodes.Get().CommerceApp().ORDER_EMPTY, "");

        OrderQuote quote = new();
        bool trackInventory = settings.Has("Inventory");
        foreach (OrderItemInput item in items)
        {
            Dictionary<string, object>? product = await FindById(CommerceSchema.Products, item.ProductId);
            if (product is null)
                throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND, "");
            string productName = CommerceJson.ToText(product.Get("Name")) ?? "";
            if (CommerceJson.ToText(product.Get("Status")) == "Archived")
                throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_AVAILABLE, productName);

            Dictionary<string, object>? variant = null;
            // For products with variants, a variant id is required and the variant must point back
            // to the same product, so a variant id from another product is rejected.
            if (CommerceJson.ToBool(product.Get("HasVariants"), false))
            {
                if (!item.VariantId.HasValue)
                    throw Fail(ErrorCodes.Get().CommerceApp().VARIANT_NOT_FOUND, productName);
                variant = await FindById(CommerceSchema.Variants, item.VariantId.Value);
                if (variant is null || CommerceJson.ToGuid(variant.Get("Product")) != item.ProductId)
                    throw Fail(ErrorCodes.Get().CommerceApp().VARIANT_NOT_FOUND, productName);
                if (!CommerceJson.ToBool(variant.Get("IsActive"), true))
                    throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_AVAILABLE, $"{productName} ({variant.Get("Title")})");
            }

            // A missing or zero MinOrderQty still means at least 1, and a MaxOrderQty of 0 means
            // no upper limit; for example, min 2 and max 0 accept any quantity from 2 upward.
            int minQty = Math.Max(1, CommerceJson.ToInt(product.Get("MinOrderQty"), 1));
            int maxQty = CommerceJson.ToInt(product.Get("MaxOrderQty"), 0);
            if (item.Quantity < minQty || (maxQty > 0 && item.Quantity > maxQty))
                throw Fail(ErrorCodes.Get().CommerceApp().QUANTITY_NOT_ALLOWED, productName);

            // The -1 default lets a variant price of 0 stand, while a missing or negative variant
            // price falls back to the product price.
            decimal unitPrice = CommerceJson.ToDecimal(variant?.Get("Price"), -1m);
            if (unitPrice < 0)
                unitPrice = CommerceJson.ToDecimal(product.Get("Price"), 0);
            (decimal addonsPrice, List<Dictionary<string, object>> addons) = settings.Has("Addons")
                ? PriceAddons(product, item.Addons, productName)
                : (0, []);

            List<object>? images = product.Get("Images") as List<object>;
            // A variant image wins; otherwise the first usable Images entry is taken, where an
            // entry is either an object with a Url or plain text.
            string? image = CommerceJson.ToText(variant?.Get("Image")) ??
                (images?.Select(i => i is Dictionary<string, object> img ? CommerceJson.ToText(img.GetValueOrDefault("Url")) : CommerceJson.ToText(i)).FirstOrDefault(i => i is not null));
            if (image is not null && image.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                image = null; //never denormalize inline data-url images into orders

            // TracksStock is set only when the Inventory feature is on, the product tracks
            // inventory and backorders are not allowed, so EnsureStock can skip the other lines.
            quote.Lines.Add(new OrderLine
            {
                ProductId = item.ProductId,
                VariantId = variant?.Id(),
                Name = productName,
                Sku = CommerceJson.ToText(variant?.Get("Sku")) ?? CommerceJson.ToText(product.Get("Sku")),
                VariantTitle = variant is null ? null : CommerceJson.ToText(variant.Get("Title")),
                Image = image,
                Quantity = item.Quantity,
                UnitPrice = Money(unitPrice),
                AddonsPrice = Money(addonsPrice),
                Addons = addons,
                Taxable = CommerceJson.ToBool(product.Get("IsTaxable"), true),
                TracksStock = trackInventory && CommerceJson.ToBool(product.Get("TrackInventory"), false) && !CommerceJson.ToBool(product.Get("AllowBackorder"), false)
            });
        }

        await EnsureStock(quote.Lines.Select(l => (l.ProductId, l.VariantId, l.Quantity, l.TracksStock)).ToList(), settings);

        quote.Subtotal = Money(quote.Lines.Sum(l => l.Gross));

        decimal discountTotal = 0m;
        bool couponGrantsFreeShipping = false;
        if (CommerceJson.ToText(request.CouponCode) is not null && settings.Has("Coupons"))
        {
            (Dictionary<string, object> coupon, decimal discount, bool isFreeShipping) = await ResolveCoupon(request.CouponCode!, quote.Subtotal);
            discountTotal += discount;
            couponGrantsFreeShipping = isFreeShipping;
            quote.CouponCode = CommerceJson.ToText(coupon.Get("Code"));
            quote.CouponId = coupon.Id();
        }
        if (request.ManualDiscount is > 0)
            discountTotal += request.ManualDiscount.Value;
        // The combined discount is capped at the subtotal, so the discounted net amount never
        // drops below zero.
        quote.Discount = Money(Math.Min(discountTotal, quote.Subtotal));

        //Prorate the order discount across the lines (the last line absorbs the rounding remainder),
        //so per-line net amounts (and therefore tax) always sum exactly to the order totals.
        decimal allocated = 0m;
        for (int i = 0; i < quote.Lines.Count; i++)
        {
            OrderLine line = quote.Lines[i];
            line.Discount = i == quote.Lines.Count - 1 ? quote.Discount - allocated : quote.Subtotal == 0 ? 0 : Money(quote.Discount * line.Gross / quote.Subtotal);
            allocated += line.Discount;
        }

        decimal shipping = 0m;
        bool shippingTaxable = false;
        if (request.ShippingMethodId.HasValue && settings.Has("Shipping"))
        {
            Dictionary<string, object> method = await FindById(CommerceSchema.ShippingMethods, request.ShippingMethodId.Value)
                ?? throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, "ShippingMethod");
            if (!CommerceJson.ToBool(method.Get("IsActive"), true))
                throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, "ShippingMethod");
            quote.ShippingMethodName = CommerceJson.ToText(method.Get("Name"));
            shipping = CommerceJson.ToDecimal(method.Get("Rate"), 0m);
            decimal freeAbove = CommerceJson.ToDecimal(method.Get("FreeAbove"), 0m);
            // The free-shipping threshold uses the subtotal after discount: with FreeAbove 50, a
            // subtotal of 60 and a discount of 15 give 45, so the rate is still charged.
            if (couponGrantsFreeShipping || (freeAbove > 0 && quote.Subtotal - quote.Discount >= freeAbove))
                shipping = 0m;
        }
        quote.Shipping = Money(shipping);

        decimal taxRate = settings.DefaultTaxRate;
        // With the Taxes feature off, the rate is 0 even if a store default exists; with it on but
        // no active rate record, DefaultTaxRate is kept.
        if (settings.Has("Taxes"))
        {
            List<Dictionary<string, object>> rates = (await Query(CommerceSchema.TaxRates, null, null)).Where(r => CommerceJson.ToBool(r.Get("IsActive"), true)).ToList();
            // An active rate flagged IsDefault is preferred, and otherwise the first active rate
            // returned is used.
            Dictionary<string, object>? rate = rates.FirstOrDefault(r => CommerceJson.ToBool(r.Get("IsDefault"), false)) ?? rates.FirstOrDefault();
            if (rate is not null)
            {
                taxRate = CommerceJson.ToDecimal(rate.Get("Rate"), 0m);
                shippingTaxable = CommerceJson.ToBool(rate.Get("AppliesToShipping"), false);
            }
        }
        else
            taxRate = 0m;
        quote.TaxRate = taxRate;
        quote.TaxIncluded = settings.PricesIncludeTax;

        //All line totals are rounded to minor units first and the header totals are sums of those
        //rounded lines, so the invariant `Total === sum(line.Total) + Tax + Shipping` always holds.
        decimal divisor = taxRate / 100m;
        foreach (OrderLine line in quote.Lines)
        {
            decimal net = line.Gross - line.Discount;
            // With a rate of 20 (divisor 0.2), tax-inclusive net 120 gives 120 - 120/1.2 = 20 tax
            // and a total of 120, while tax-exclusive net 100 gives 20 tax and a total of 120.
            line.Tax = !line.Taxable || taxRate <= 0 ? 0 : Money(settings.PricesIncludeTax ? net - net / (1 + divisor) : net * divisor);
            line.Total = Money(net + (settings.PricesIncludeTax ? 0 : line.Tax));
        }
        // Shipping tax counts only toward the header Tax and never toward a line, and it is
        // computed only when the chosen rate applies to shipping.
        decimal shippingTax = shippingTaxable && taxRate > 0 ? Money(settings.PricesIncludeTax ? quote.Shipping - quote.Shipping / (1 + divisor) : quote.Shipping * divisor) : 0;
        quote.Tax = Money(quote.Lines.Sum(l => l.Tax) + shippingTax);
        // When prices include tax, Tax is already inside the line amounts and the shipping rate,
        // so it is reported but not added again.
        quote.GrandTotal = Money(quote.Subtotal - quote.Discount + quote.Shipping + (settings.PricesIncludeTax ? 0 : quote.Tax));
        return quote;
    }
    #endregion
}
