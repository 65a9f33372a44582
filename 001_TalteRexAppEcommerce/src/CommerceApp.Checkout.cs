/*
 * Serves the public storefront: one product page, live cart pricing and guest checkout. Each
 * endpoint runs its body inside Run and first loads the shop settings through RequireSelling.
 * Those settings then switch optional features on or off by name, such as Addons, Inventory,
 * Reviews, Coupons and DeliverySlots. PriceCart and PlaceOrder both filter the requested lines
 * through BuyableLines. PriceCart then builds a quote with Quote, while PlaceOrder writes the
 * order through CreateOrder and returns a short summary.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    public async Task<APIResult> GetStorefrontProduct(object? obj)
    {
        return await Run(nameof(GetStorefrontProduct), async () =>
        {
            var settings = await RequireSelling();
            var request = CommerceJson.Read<StorefrontProductModel>(obj) ?? new StorefrontProductModel();
            // The slug is tried before the id. If neither is given, the request fails with
            // PRODUCT_NOT_FOUND.
            var key = CommerceJson.ToText(request.Slug) ?? CommerceJson.ToText(request.Id) ?? throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND, "");
            Dictionary<string, object?>? product;
            // A key that parses as a Guid is looked up by id, so a slug shaped like a Guid is
            // never searched as a slug. Any other key takes the first product whose Slug matches.
            if (Guid.TryParse(key, out var guid))
                product = await FindById(CommerceSchema.Products, guid);
            else
                product = (await Query(CommerceSchema.Products, [Eq("Slug", key)])).FirstOrDefault();
            // A product whose Status is anything but "Active" gets the same error as a missing
            // one.
            if (product is null || CommerceJson.ToText(CommerceRecords.Get(product, "Status")) != "Active")
                throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND, "");
            // Categories and brands are loaded once here and reused for the main product and for
            // every related product described below.
            var categories = await StorefrontCategories(settings);
            var brands = await AllBrands();
            var result = DescribeStorefrontProduct(product, settings, categories, brands);
            // A record with no id falls back to Guid.Empty, and the variant, review and
            // related-product lookups below then use that value.
            var productId = CommerceRecords.Id(product) ?? Guid.Empty;
            result["Description"] = CommerceRecords.Get(product, "Description");
            result["Images"] = ProductImages(product).Select(MediaAbsolute).OfType<string>().ToList();
            result["Specifications"] = CommerceRecords.Get(product, "Specifications");
            result["Unit"] = CommerceRecords.Get(product, "Unit");
            // The minimum is floored at 1, so a stored 0 or a missing value becomes 1. The maximum
            // is passed on as stored, or 0 when it is missing.
            result["MinOrderQty"] = Math.Max(1, CommerceJson.ToInt(CommerceRecords.Get(product, "MinOrderQty"), 1));
            result["MaxOrderQty"] = CommerceJson.ToInt(CommerceRecords.Get(product, "MaxOrderQty"), 0);
            result["Tags"] = CommerceRecords.Get(product, "Tags");
            // Addons are exposed only when that feature is enabled; otherwise the field is null.
            result["Addons"] = settings.Has("Addons") ? CommerceRecords.Get(product, "Addons") : null;
            result["SizeChart"] = CommerceRecords.Get(product, "SizeChart");
            var variants = new List<Dictionary<string, object?>>();
            // Gathers every option name seen on the variants, with its distinct values in
            // first-seen order. Names are matched without regard to case.
            var options = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (CommerceJson.ToBool(CommerceRecords.Get(product, "HasVariants"), false))
            {
                // Stock is tracked only when the Inventory feature is on and the product's
                // TrackInventory flag is not false, which is the default.
                var inventory = settings.Has("Inventory") && CommerceJson.ToBool(CommerceRecords.Get(product, "TrackInventory"), true);
                var backorder = CommerceJson.ToBool(CommerceRecords.Get(product, "AllowBackorder"), false);
                var rows = await Query(CommerceSchema.Variants, [Eq("Product", productId)]);
                // Inactive variants are skipped, with IsActive defaulting to true. The rest are
                // listed by SortOrder, which defaults to 0.
                foreach (var variant in rows.Where(v => CommerceJson.ToBool(CommerceRecords.Get(v, "IsActive"), true)).OrderBy(v => CommerceJson.ToInt(CommerceRecords.Get(v, "SortOrder"), 0)))
                {
                    var given = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (CommerceJson.ParseStored(CommerceRecords.Get(variant, "OptionValues")) is Dictionary<string, object?> stored)
                        foreach (var (name, value) in stored)
                        {
                            // A null option value is kept as an empty string. Values are compared
                            // without regard to case, so if "Red" comes first, a later "red" is
                            // not added again.
                            var text = value?.ToString() ?? "";
                            given[name] = text;
                            if (!options.TryGetValue(name, out var values)) options[name] = values = [];
                            if (!values.Contains(text, StringComparer.OrdinalIgnoreCase)) values.Add(text);
                        }
                    // The -1 default flags a variant with no price of its own. Such a variant
                    // takes the product's price, with a default of 0. Example: variant unpriced
                    // and product at 25 gives 25.
                    var price = EffectivePrice(variant, -1);
                    if (price < 0) price = EffectivePrice(product, 0);
                    // The compare-at price is shown only when it is above the selling price.
                    // Example: price 80 with compare 100 shows 100, but with compare 80 it shows
                    // null.
                    var compare = RegularPrice(variant);
                    var stock = CommerceJson.ToInt(CommerceRecords.Get(variant, "Stock"), 0);
                    // InStock is true when stock is not tracked, when backorder is allowed, or
                    // when stock is above 0. The stock count itself is hidden (null) when it is
                    // not tracked.
                    variants.Add(new Dictionary<string, object?>
                    {
                        ["Id"] = CommerceRecords.Id(variant),
                        ["Title"] = CommerceRecords.Get(variant, "Title"),
                        ["Sku"] = CommerceRecords.Get(variant, "Sku"),
                        ["Options"] = given,
                        ["Price"] = price,
                        ["PriceText"] = FormatMoney(settings, price),
                        ["CompareAtPrice"] = compare > price ? compare : null,
                        ["CompareAtPriceText"] = compare > price ? FormatMoney(settings, compare) : null,
                        ["InStock"] = !inventory || backorder || stock > 0,
                        ["Stock"] = inventory ? stock : null,
                        ["Image"] = MediaAbsolute(CommerceJson.ToText(CommerceRecords.Get(variant, "Image"))),
                    });
                }
            }
            result["Variants"] = variants;
            result["Options"] = options.Select(o => new Dictionary<string, object?> { ["Name"] = o.Key, ["Values"] = o.Value }).ToList();
            // Only approved reviews are included, newest first by CreatedOn and capped at 20. The
            // list is empty when the Reviews feature is off.
            result["Reviews"] = settings.Has("Reviews")
                ? (await Query(CommerceSchema.Reviews, [Eq("Product", productId)]))
                    .Where(r => CommerceJson.ToText(CommerceRecords.Get(r, "Status")) == "Approved")
                    .OrderByDescending(r => CommerceRecords.Get(r, "CreatedOn"), SortComparer.Instance)
                    .Take(20).Select(r => new Dictionary<string, object?>
                    {
                        ["CustomerName"] = CommerceRecords.Get(r, "CustomerName"),
                        ["Rating"] = CommerceRecords.Get(r, "Rating"),
                        ["Title"] = CommerceRecords.Get(r, "Title"),
                        ["Comment"] = CommerceRecords.Get(r, "Comment"),
                        ["Reply"] = CommerceRecords.Get(r, "Reply"),
                        ["IsVerified"] = CommerceRecords.Get(r, "IsVerified"),
                    }).ToList()
                : [];
            var categoryId = CommerceJson.ToGuid(CommerceRecords.Get(product, "Category"));
            // Related products are active products in the same category, excluding this one,
            // ordered by SoldCount from highest down. The count defaults to 4 and is clamped to
            // 0–12, so a request for 50 gives 12 and -3 gives 0. A product with no category gets
            // an empty list.
            result["Related"] = categoryId is null
                ? []
                : (await Query(CommerceSchema.Products, [Eq("Status", "Active"), Eq("Category", categoryId.Value)]))
                    .Where(p => CommerceRecords.Id(p) != productId)
                    .OrderByDescending(p => CommerceJson.ToInt(CommerceRecords.Get(p, "SoldCount"), 0))
                    .Take(Math.Clamp(request.RelatedCount ?? 4, 0, 12))
                    .Select(p => DescribeStorefrontProduct(p, settings, categories, brands)).ToList<Dictionary<string, object?>>();
            return SuccessCodes.Get().CommerceApp().PRODUCT_LOADED.GetAPIResult(result);
        });
    }

    public async Task<APIResult> PriceCart(object? obj)
    {
        return await Run(nameof(PriceCart), async () =>
        {
            var settings = await RequireSelling();
            var request = CommerceJson.Read<StorefrontOrderModel>(obj) ?? new StorefrontOrderModel();
            // Lines that cannot be bought are returned as problems instead of failing the whole
            // request.
            var (items, problems) = await BuyableLines(request.Items);
            // With no usable line left, an empty cart is returned together with the problems, and
            // no quote is built.
            if (items.Count == 0)
                return SuccessCodes.Get().CommerceApp().ORDER_LOADED.GetAPIResult(EmptyCart(settings, problems));
            var order = new CreateOrderModel
            {
                Items = items,
                CouponCode = settings.Has("Coupons") ? CommerceJson.ToText(request.CouponCode) : null,
                ShippingMethodId = request.ShippingMethodId,
            };
            Dictionary<string, object?> quote;
            // If quoting fails while a coupon is applied, the coupon and its error code are
            // recorded as a problem and the cart is quoted again without it. A failure without a
            // coupon, or a second failure, is not caught here.
            try
            {
                quote = (await QuoteAsync(order, settings)).Describe();
            }
            catch (CommerceResultException ex) when (order.CouponCode is not null)
            {
                problems.Add(new Dictionary<string, object?> { ["Coupon"] = order.CouponCode, ["Error"] = ex.Result.ErrorCode });
                order.CouponCode = null;
                quote = (await QuoteAsync(order, settings)).Describe();
            }
            return SuccessCodes.Get().CommerceApp().ORDER_LOADED.GetAPIResult(DescribeCart(quote, settings, problems));
        });
    }

    public async Task<APIResult> PlaceOrder(object? obj)
    {
        return await Run(nameof(PlaceOrder), async () =>
        {
            var settings = await RequireSelling();
            var request = CommerceJson.Read<StorefrontOrderModel>(obj) ?? new StorefrontOrderModel();
            // The first name is clipped to 80 characters and the email to 200, and the email is
            // lower-cased before the pattern check. A missing first name or an email that fails
            // the check is rejected as "Customer".
            var firstName = Clip(CommerceJson.ToText(request.Customer?.FirstName), 80);
            var email = Clip(CommerceJson.ToText(request.Customer?.Email), 200)?.ToLowerInvariant();
            if (firstName is null || email is null || !EmailPattern.IsMatch(email))
                throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, "Customer");
            // The payment method is optional. When given, it must match a configured method
            // without regard to case. When absent, the first configured method is used further
            // down, or null if none are configured.
            var paymentMethod = CommerceJson.ToText(request.PaymentMethod);
            if (paymentMethod is not null && !settings.PaymentMethods.Contains(paymentMethod, StringComparer.OrdinalIgnoreCase))
                throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, "PaymentMethod");
            var (items, problems) = await BuyableLines(request.Items);
            // Unlike PriceCart, any problem line rejects the whole order. The error detail lists
            // the names of the problem lines, separated by commas.
            if (items.Count == 0 || problems.Count > 0)
                throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_AVAILABLE, string.Join(", ", problems.Select(p => p.GetValueOrDefault("Name"))));
            var order = new CreateOrderModel
            {
                Customer = new CustomerInput { FirstName = firstName, LastName = Clip(CommerceJson.ToText(request.Customer?.LastName), 80), Email = email, Phone = Clip(CommerceJson.ToText(request.Customer?.Phone), 40) },
                SaveCustomer = true,
                Items = items,
                ShippingMethodId = request.ShippingMethodId,
                CouponCode = settings.Has("Coupons") ? CommerceJson.ToText(request.CouponCode) : null,
                ShippingAddress = request.ShippingAddress,
                BillingAddress = request.BillingAddress,
                PaymentMethod = paymentMethod ?? settings.PaymentMethods.FirstOrDefault(),
                DeliveryDate = settings.Has("DeliverySlots") ? request.DeliveryDate : null,
                DeliverySlot = settings.Has("DeliverySlots") ? CommerceJson.ToText(request.DeliverySlot) : null,
                Notes = Clip(CommerceJson.ToText(request.Notes), 1000),
            };
            var created = await CreateOrder(order);
            // A failed result, or one whose data is not a dictionary, is passed back unchanged.
            if (!created.Success || created.Data is not Dictionary<string, object?> data)
                return created;
            // A successful order is reduced to a short summary. The grand total is also formatted
            // as money, with 0 used when the value is missing or unreadable.
            return SuccessCodes.Get().CommerceApp().ORDER_CREATED.GetAPIResult(new Dictionary<string, object?>
            {
                ["OrderNumber"] = CommerceRecords.Get(data, "OrderNumber"),
                ["Status"] = CommerceRecords.Get(data, "Status"),
                ["PaymentStatus"] = CommerceRecords.Get(data, "PaymentStatus"),
                ["PaymentMethod"] = CommerceRecords.Get(data, "PaymentMethod"),
                ["GrandTotal"] = CommerceRecords.Get(data, "GrandTotal"),
                ["GrandTotalText"] = FormatMoney(settings, CommerceJson.ToDecimal(CommerceRecords.Get(data, "GrandTotal"), 0m)),
                ["Currency"] = settings.Currency,
                ["Email"] = email,
            });
        });
    }
}
