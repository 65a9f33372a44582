/*
 * Orders from the admin side and the pieces QuoteAsync prices them with. PreviewOrder returns the
 * quote without writing; CreateOrder writes the order, its items and first status entry, takes the
 * stock of tracked lines, counts the coupon use and keeps the customer's totals. A coupon must be
 * active, started, not expired, under its usage limit and met by the subtotal. Payment methods are
 * labels only: no payment is taken here.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;
using TalteRex.App.Ecommerce.Services;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    /// <summary>
    /// Prices the request through the same QuoteAsync that CreateOrder uses but writes nothing. A
    /// missing or unreadable body becomes an empty model, so checking the lines is left to the
    /// quote. The store currency is added to the described quote for the caller.
    /// </summary>
    public Task<APIResult> PreviewOrder(object obj) => Run(nameof(PreviewOrder), async () =>
    {
        CreateOrderModel request = CommerceJson.Read<CreateOrderModel>(obj) ?? new CreateOrderModel();
        StoreSettings settings = await ReadSettings();
        Dictionary<string, object?> quote = (await QuoteAsync(request, settings)).Describe();
        quote["Currency"] = settings.Currency;
        return App.ORDER_LOADED.GetAPIResult(quote);
    });

    public Task<APIResult> CreateOrder(object obj) => Run(nameof(CreateOrder), async () =>
    {
        CreateOrderModel request = CommerceJson.Read<CreateOrderModel>(obj) ?? new CreateOrderModel();
        StoreSettings settings = await ReadSettings();
        // CheckStatus returns the allowed list's own spelling, or null when nothing was given, and
        // null falls back to Pending and Unpaid. An unknown value throws here, before anything is
        // priced or written.
        string status = CheckStatus(request.Status, OrderStatus.All, nameof(request.Status)) ?? OrderStatus.Pending;
        string paymentStatus = CheckStatus(request.PaymentStatus, PaymentStatus.All, nameof(request.PaymentStatus)) ?? PaymentStatus.Unpaid;
        // Pricing runs before any insert, so an exception from the quote (for example a coupon
        // check) leaves no partial order behind.
        OrderQuote quote = await QuoteAsync(request, settings);
        // Throughout this method, an empty user id is stored as null in every record that names
        // the user.
        Guid userId = await GetCurrentUserId();

        // A known customer by id, or the one with the given e-mail, or a new one when asked to save it.
        Dictionary<string, object?>? customer = null;
        // A given CustomerId must exist: if no record matches, the call fails rather than falling
        // back to the e-mail.
        if (request.CustomerId is Guid customerId)
        {
            customer = await FindById(CommerceSchema.Customers, customerId) ?? throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, "Customer");
        }
        else if (CommerceJson.ToText(request.Customer?.Email) is { } email)
        {
            // The e-mail lookup loads all customers and compares each stored Email with SameValue.
            // A new customer is saved only when SaveCustomer is set and a first name is given.
            // Otherwise the order carries the request's contact details with no customer link.
            customer = (await Query(CommerceSchema.Customers)).FirstOrDefault(c => SameValue(CommerceRecords.Get(c, "Email"), email));
            if (customer is null && request.SaveCustomer && CommerceJson.ToText(request.Customer!.FirstName) is { } firstName)
            {
                Dictionary<string, object?> values = new()
                {
                    ["FirstName"] = firstName, ["LastName"] = CommerceJson.ToText(request.Customer.LastName), ["Email"] = email.ToLowerInvariant(),
                    ["Phone"] = CommerceJson.ToText(request.Customer.Phone), ["UserId"] = userId == Guid.Empty ? null : userId,
                    ["OrdersCount"] = 0, ["TotalSpent"] = 0m,
                };
                // Insert returns the new id, and keeping it in values lets the totals update at
                // the end find this customer. The counters start at 0 so that update makes them 1
                // and the grand total.
                values["Id"] = await Insert(CommerceSchema.Customers, values);
                customer = values;
            }
        }

        // The name comes from the stored customer when one is known, else from the request. Parts
        // that ToText turns into null are dropped, so "Ann" with no last name gives "Ann". If both
        // parts drop, the empty result is stored as null.
        string customerName = customer is null
            ? string.Join(" ", new[] { request.Customer?.FirstName, request.Customer?.LastName }.Select(CommerceJson.ToText).OfType<string>())
            : string.Join(" ", new[] { CommerceRecords.Get(customer, "FirstName"), CommerceRecords.Get(customer, "LastName") }.Select(CommerceJson.ToText).OfType<string>());
        // One timestamp is shared by PlacedAt, the coupon usage's UsedAt and the customer's
        // LastOrderDate.
        DateTime now = DateTime.UtcNow;
        // Totals are copied from the quote, not recomputed. Addresses and Meta are kept as raw
        // JSON text. ItemsCount sums quantities, so 2 of one product and 3 of another give 5.
        Dictionary<string, object?> order = new()
        {
            ["OrderNumber"] = await NextOrderNumber(settings),
            ["UserId"] = userId == Guid.Empty ? null : userId,
            ["Customer"] = customer is null ? null : CommerceRecords.Id(customer),
            ["Coupon"] = quote.CouponId,
            ["CustomerName"] = customerName.Length > 0 ? customerName : null,
            ["CustomerEmail"] = CommerceJson.ToText(customer is null ? request.Customer?.Email : CommerceRecords.Get(customer, "Email"))?.ToLowerInvariant(),
            ["CustomerPhone"] = CommerceJson.ToText(customer is null ? request.Customer?.Phone : CommerceRecords.Get(customer, "Phone")),
            ["Status"] = status,
            ["PaymentStatus"] = paymentStatus,
            ["FulfillmentStatus"] = FulfillmentStatus.Unfulfilled,
            ["PaymentMethod"] = CommerceJson.ToText(request.PaymentMethod),
            ["ShippingMethod"] = quote.ShippingMethodName,
            ["ShippingAddress"] = request.ShippingAddress?.GetRawText(),
            ["BillingAddress"] = request.BillingAddress?.GetRawText(),
            ["Subtotal"] = quote.Subtotal,
            ["DiscountTotal"] = quote.Discount,
            ["ShippingTotal"] = quote.Shipping,
            ["TaxTotal"] = quote.Tax,
            ["GrandTotal"] = quote.GrandTotal,
            ["Currency"] = settings.Currency,
            ["CouponCode"] = quote.CouponCode,
            ["ItemsCount"] = quote.Lines.Sum(l => l.Quantity),
            ["Notes"] = CommerceJson.ToText(request.Notes),
            ["DeliveryDate"] = request.DeliveryDate,
            ["DeliverySlot"] = CommerceJson.ToText(request.DeliverySlot),
            ["PlacedAt"] = now,
            ["Meta"] = request.Meta?.GetRawText(),
        };
        // The order is inserted first because its id is what the items, the history entry and the
        // coupon usage point at.
        Guid orderId = await Insert(CommerceSchema.Orders, order);

        // For each quoted line, the item row is written, then the product's counters are updated,
        // then the variant's stock.
        foreach (OrderLine line in quote.Lines)
        {
            // The stored UnitPrice includes the add-ons: a unit price of 10 with 1.50 of add-ons
            // is stored as 11.50, with the priced add-on list beside it.
            await Insert(CommerceSchema.OrderItems, new Dictionary<string, object?>
            {
                ["Order"] = orderId, ["Product"] = line.ProductId, ["Variant"] = line.VariantId, ["Name"] = line.Name,
                ["Sku"] = line.Sku, ["VariantTitle"] = line.VariantTitle, ["Image"] = line.Image, ["Quantity"] = line.Quantity,
                ["UnitPrice"] = line.UnitPrice + line.AddonsPrice, ["Discount"] = line.Discount, ["Tax"] = line.Tax,
                ["Total"] = line.Total, ["Addons"] = line.Addons,
            });

            // SoldCount rises for every line whose product still exists. Product Stock is reduced
            // only for tracked lines without a variant, because a variant line takes its stock
            // from the variant record below.
            Dictionary<string, object?>? product = await FindById(CommerceSchema.Products, line.ProductId);
            if (product is not null)
            {
                Dictionary<string, object?> changes = new() { ["SoldCount"] = CommerceJson.ToInt(CommerceRecords.Get(product, "SoldCount")) + line.Quantity };
                if (line.TracksStock && line.VariantId is null)
                {
                    changes["Stock"] = CommerceJson.ToInt(CommerceRecords.Get(product, "Stock")) - line.Quantity;
                }
                await Update(CommerceSchema.Products, line.ProductId, changes);
            }
            // If the variant record can no longer be found, its stock step is skipped without an
            // error.
            if (line.TracksStock && line.VariantId is Guid variantId && await FindById(CommerceSchema.Variants, variantId) is { } variant)
            {
                await Update(CommerceSchema.Variants, variantId, new Dictionary<string, object?> { ["Stock"] = CommerceJson.ToInt(CommerceRecords.Get(variant, "Stock")) - line.Quantity });
            }
        }

        // The first history entry records the order's starting status with the fixed comment
        // "Order placed".
        await Insert(CommerceSchema.OrderStatusHistory, new Dictionary<string, object?>
        {
            ["Order"] = orderId, ["Status"] = status, ["Comment"] = "Order placed", ["ChangedBy"] = userId == Guid.Empty ? null : userId,
        });

        // A coupon is counted only when the quote named one and its record still exists. UsedCount
        // is read and written back plus one, and a usage row keeps the discount that was given.
        if (quote.CouponId is Guid couponId && await FindById(CommerceSchema.Coupons, couponId) is { } coupon)
        {
            await Update(CommerceSchema.Coupons, couponId, new Dictionary<string, object?> { ["UsedCount"] = CommerceJson.ToInt(CommerceRecords.Get(coupon, "UsedCount")) + 1 });
            await Insert(CommerceSchema.CouponUsages, new Dictionary<string, object?>
            {
                ["Coupon"] = couponId, ["UserId"] = userId == Guid.Empty ? null : userId, ["Order"] = orderId,
                ["DiscountAmount"] = quote.Discount, ["UsedAt"] = now,
            });
        }

        // The customer's counters are built from the values read earlier in this call. A customer
        // created above goes from 0 to 1 order and from 0 to the grand total.
        if (customer is not null && CommerceRecords.Id(customer) is Guid id)
        {
            await Update(CommerceSchema.Customers, id, new Dictionary<string, object?>
            {
                ["OrdersCount"] = CommerceJson.ToInt(CommerceRecords.Get(customer, "OrdersCount")) + 1,
                ["TotalSpent"] = CommerceJson.ToDecimal(CommerceRecords.Get(customer, "TotalSpent")) + quote.GrandTotal,
                ["LastOrderDate"] = now,
            });
        }

        // The order is reloaded so the result carries its items and history as stored.
        return App.ORDER_CREATED.GetAPIResult(await LoadOrder(orderId));
    });

    /// <summary>
    /// With no usable id, the default IdModel reaches LoadOrder, which fails with ORDER_NOT_FOUND.
    /// </summary>
    public Task<APIResult> GetOrder(object obj) => Run(nameof(GetOrder), async () =>
    {
        IdModel request = CommerceJson.Read<IdModel>(obj) ?? new IdModel();
        return App.ORDER_LOADED.GetAPIResult(await LoadOrder(request.Id));
    });

    /// <summary>Changes an order's statuses, tracking and notes; a status change is written to its history.</summary>
    public Task<APIResult> UpdateOrder(object obj) => Run(nameof(UpdateOrder), async () =>
    {
        UpdateOrderModel request = CommerceJson.Read<UpdateOrderModel>(obj) ?? new UpdateOrderModel();
        Dictionary<string, object?> order = await FindById(CommerceSchema.Orders, request.OrderId)
            ?? throw Fail(ErrorCodes.Get().CommerceApp().ORDER_NOT_FOUND);

        Dictionary<string, object?> changes = new();
        // The status is checked here but applied only if it differs from the stored one. The other
        // fields are applied whenever ToText or the Meta element gives a value.
        string? status = CheckStatus(request.Status, OrderStatus.All, nameof(request.Status));
        if (CheckStatus(request.PaymentStatus, PaymentStatus.All, nameof(request.PaymentStatus)) is { } paymentStatus) changes["PaymentStatus"] = paymentStatus;
        if (CheckStatus(request.FulfillmentStatus, FulfillmentStatus.All, nameof(request.FulfillmentStatus)) is { } fulfillment) changes["FulfillmentStatus"] = fulfillment;
        if (CommerceJson.ToText(request.TrackingNumber) is { } tracking) changes["TrackingNumber"] = tracking;
        if (CommerceJson.ToText(request.Carrier) is { } carrier) changes["Carrier"] = carrier;
        if (CommerceJson.ToText(request.Notes) is { } notes) changes["Notes"] = notes;
        if (request.Meta is { } meta) changes["Meta"] = meta.GetRawText();

        // Because CheckStatus returns the allowed list's spelling, a request for "shipped" is
        // compared using that list's casing against the stored Status.
        bool statusChanged = status is not null && status != CommerceJson.ToText(CommerceRecords.Get(order, "Status"));
        if (statusChanged)
        {
            changes["Status"] = status;
            if (status == OrderStatus.Cancelled)
            {
                // CancelledAt is set only on a change into Cancelled. Sending Cancelled again for
                // an order that is already cancelled leaves the stored time alone.
                changes["CancelledAt"] = DateTime.UtcNow;
            }
        }
        // With nothing to change, no update is issued. A note alone can still add a history entry
        // below.
        if (changes.Count > 0)
        {
            await Update(CommerceSchema.Orders, request.OrderId, changes);
        }
        // A history row is written for a status change or for a note given alone. In the note-only
        // case, its Status is the requested status if one was given, otherwise the current stored
        // one.
        if (statusChanged || CommerceJson.ToText(request.Note) is not null)
        {
            Guid userId = await GetCurrentUserId();
            await Insert(CommerceSchema.OrderStatusHistory, new Dictionary<string, object?>
            {
                ["Order"] = request.OrderId, ["Status"] = status ?? CommerceJson.ToText(CommerceRecords.Get(order, "Status")),
                ["Comment"] = CommerceJson.ToText(request.Note), ["ChangedBy"] = userId == Guid.Empty ? null : userId,
            });
        }
        return App.ORDER_UPDATED.GetAPIResult(await LoadOrder(request.OrderId));
    });

    /// <summary>Deletes orders together with their items, addresses, history, payments, refunds, shipments and coupon uses.</summary>
    public Task<APIResult> DeleteOrders(object obj) => Run(nameof(DeleteOrders), async () =>
    {
        IdsModel request = CommerceJson.Read<IdsModel>(obj) ?? new IdsModel();
        // Empty ids and duplicates are removed. If none remain, the call fails before anything is
        // deleted.
        List<Guid> ids = (request.Ids ?? []).Where(i => i != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, nameof(request.Ids));
        }
        foreach (Guid id in ids)
        {
            // For each order, the rows of the seven child entities whose Order field names it are
            // deleted first. Then all the orders go in one call.
            foreach (CommerceEntity child in new[] { CommerceSchema.OrderItems, CommerceSchema.OrderAddresses, CommerceSchema.OrderStatusHistory,
                         CommerceSchema.Payments, CommerceSchema.Refunds, CommerceSchema.Shipments, CommerceSchema.CouponUsages })
            {
                await Delete(child, (await Query(child, [Eq("Order", id)])).Select(CommerceRecords.Id).OfType<Guid>());
            }
        }
        await Delete(CommerceSchema.Orders, ids);
        return App.ORDERS_DELETED.GetAPIResult(ids);
    });

    public Task<APIResult> ValidateCoupon(object obj) => Run(nameof(ValidateCoupon), async () =>
    {
        ValidateCouponModel request = CommerceJson.Read<ValidateCouponModel>(obj) ?? new ValidateCouponModel();
        StoreSettings settings = await ReadSettings();
        // If the store settings lack Coupons, every code fails with COUPON_INVALID, the same error
        // as a blank code.
        string code = (settings.Has("Coupons") ? CommerceJson.ToText(request.Code) : null)
            ?? throw Fail(ErrorCodes.Get().CommerceApp().COUPON_INVALID);
        (Dictionary<string, object?> coupon, decimal discount, bool freeShipping) = await ResolveCoupon(code, request.Subtotal);
        return App.COUPON_APPLIED.GetAPIResult(new Dictionary<string, object?>
        {
            ["Code"] = CommerceRecords.Get(coupon, "Code"),
            ["DiscountType"] = CommerceRecords.Get(coupon, "DiscountType"),
            ["Discount"] = discount,
            ["FreeShipping"] = freeShipping,
            ["Subtotal"] = request.Subtotal,
        });
    });

    // ------------------------------------------------------------------ helpers

    /// <summary>A given status must be one of <paramref name="allowed"/>; null stays null.</summary>
    private static string? CheckStatus(string? value, IReadOnlyList<string> allowed, string field)
    {
        // Matching ignores case but returns the allowed entry, so "pending" comes back in the
        // list's own spelling. Text that matches nothing throws DATA_NOT_VALID with the field
        // name.
        string? text = CommerceJson.ToText(value);
        return text is null ? null : allowed.FirstOrDefault(s => s.Equals(text, StringComparison.OrdinalIgnoreCase))
            ?? throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, field);
    }

    /// <summary>An order with its items and status history.</summary>
    private async Task<Dictionary<string, object?>> LoadOrder(Guid id)
    {
        // Items are returned in query order. History is sorted by CreatedOn, or CreatedDate when
        // that is missing, through SortComparer.
        Dictionary<string, object?> order = await FindById(CommerceSchema.Orders, id) ?? throw Fail(ErrorCodes.Get().CommerceApp().ORDER_NOT_FOUND);
        order["Items"] = await Query(CommerceSchema.OrderItems, [Eq("Order", id)]);
        order["History"] = (await Query(CommerceSchema.OrderStatusHistory, [Eq("Order", id)]))
            .OrderBy(h => CommerceRecords.Get(h, "CreatedOn") ?? CommerceRecords.Get(h, "CreatedDate"), SortComparer.Instance).ToList();
        return order;
    }

    /// <summary>The store's order prefix and the next free number, e.g. ORD-1001.</summary>
    private async Task<string> NextOrderNumber(StoreSettings settings)
    {
        // Guessing starts at 1001 plus the number of distinct stored order numbers, then steps up
        // until the number is free. With ORD-1001 and ORD-1002 taken it tries 1003. With only
        // ORD-1005 stored it tries 1002, which is free. Orders with no number add one "" entry to
        // the count.
        HashSet<string> taken = (await Query(CommerceSchema.Orders)).Select(o => CommerceJson.ToText(CommerceRecords.Get(o, "OrderNumber")) ?? "").ToHashSet();
        int number = 1001 + taken.Count;
        while (taken.Contains($"{settings.OrderPrefix}-{number}"))
        {
            number++;
        }
        return $"{settings.OrderPrefix}-{number}";
    }

    /// <summary>The coupon a code names, the discount it gives on <paramref name="subtotal"/> and whether it makes shipping free.</summary>
    private async Task<(Dictionary<string, object?> Coupon, decimal Discount, bool FreeShipping)> ResolveCoupon(string code, decimal subtotal)
    {
        // The first coupon whose Code matches and whose IsActive is true is used, and a missing
        // IsActive counts as true. The checks then run in order: start, expiry, usage limit,
        // minimum order.
        Dictionary<string, object?> coupon = (await Query(CommerceSchema.Coupons)).FirstOrDefault(c => SameValue(CommerceRecords.Get(c, "Code"), code)
                && CommerceJson.ToBool(CommerceRecords.Get(c, "IsActive"), true))
            ?? throw Fail(ErrorCodes.Get().CommerceApp().COUPON_INVALID, code);
        DateTime now = DateTime.UtcNow;
        if (CommerceRecords.Get(coupon, "StartsAt") is DateTime startsAt && startsAt > now)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().COUPON_NOT_STARTED, code);
        }
        if (CommerceRecords.Get(coupon, "EndsAt") is DateTime endsAt && endsAt < now)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().COUPON_EXPIRED, code);
        }
        // A UsageLimit of zero or below puts no limit on uses.
        int limit = CommerceJson.ToInt(CommerceRecords.Get(coupon, "UsageLimit"));
        if (limit > 0 && CommerceJson.ToInt(CommerceRecords.Get(coupon, "UsedCount")) >= limit)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().COUPON_USAGE_LIMIT_REACHED, code);
        }
        if (subtotal < CommerceJson.ToDecimal(CommerceRecords.Get(coupon, "MinOrderAmount")))
        {
            throw Fail(ErrorCodes.Get().CommerceApp().COUPON_MIN_ORDER_NOT_MET, code);
        }

        // A FreeShipping coupon gives no discount, only the shipping flag. A Percentage coupon
        // takes Value percent of the subtotal: 15 on 80 gives 12, and a MaxDiscount of 10 cuts
        // that to 10. Any other type treats Value as a fixed amount.
        decimal value = CommerceJson.ToDecimal(CommerceRecords.Get(coupon, "Value"));
        string type = CommerceJson.ToText(CommerceRecords.Get(coupon, "DiscountType")) ?? "";
        if (type.Equals(DiscountType.FreeShipping, StringComparison.OrdinalIgnoreCase))
        {
            return (coupon, 0m, true);
        }
        decimal discount = type.Equals(DiscountType.Percentage, StringComparison.OrdinalIgnoreCase) ? Money(subtotal * value / 100m) : value;
        decimal cap = CommerceJson.ToDecimal(CommerceRecords.Get(coupon, "MaxDiscount"));
        if (cap > 0)
        {
            discount = Math.Min(discount, cap);
        }
        // The clamp keeps the discount between 0 and the subtotal, so a fixed 50 on a subtotal of
        // 30 gives 30.
        return (coupon, Money(Math.Clamp(discount, 0m, subtotal)), false);
    }

    /// <summary>Tracked lines may not ask for more than the product (or variant) has in stock.</summary>
    private async Task EnsureStock(List<(Guid ProductId, Guid? VariantId, int Quantity, bool TracksStock)> lines, StoreSettings settings)
    {
        // Tracked lines are grouped by product and variant, so repeated lines add up: lines of 2
        // and 3 for one variant need a stock of at least 5. The stock is read from the variant
        // when one is named, else from the product. The error reports the product's name.
        foreach (var group in lines.Where(l => l.TracksStock).GroupBy(l => (l.ProductId, l.VariantId)))
        {
            Dictionary<string, object?>? product = await FindById(CommerceSchema.Products, group.Key.ProductId);
            Dictionary<string, object?>? source = group.Key.VariantId is Guid variantId ? await FindById(CommerceSchema.Variants, variantId) : product;
            if (CommerceJson.ToInt(source is null ? null : CommerceRecords.Get(source, "Stock")) < group.Sum(l => l.Quantity))
            {
                throw Fail(ErrorCodes.Get().CommerceApp().OUT_OF_STOCK, CommerceJson.ToText(product is null ? null : CommerceRecords.Get(product, "Name")) ?? "");
            }
        }
    }

    /// <summary>
    /// Prices the chosen add-ons against the product's add-on groups: a required group needs a
    /// choice, a single-choice group takes at most one, and every choice must exist.
    /// </summary>
    private static (decimal Total, List<Dictionary<string, object?>> Addons) PriceAddons(Dictionary<string, object?> product, List<AddonSelection>? selections, string productName)
    {
        // Add-on groups are read from the product's "Addons" list. A selection that names a group
        // the product doesn't have is rejected before any group is checked.
        List<Dictionary<string, object?>> groups = (CommerceRecords.Get(product, "Addons") as List<object?> ?? []).OfType<Dictionary<string, object?>>().ToList();
        List<AddonSelection> chosen = selections ?? [];
        if (chosen.FirstOrDefault(s => !groups.Any(g => SameValue(CommerceRecords.Get(g, "Name"), s.Group))) is { } unknown)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, $"{productName}: {unknown.Group}");
        }

        decimal total = 0m;
        List<Dictionary<string, object?>> priced = [];
        foreach (Dictionary<string, object?> group in groups)
        {
            string name = CommerceJson.ToText(CommerceRecords.Get(group, "Name")) ?? "";
            List<AddonSelection> picks = chosen.Where(s => SameValue(s.Group, name)).ToList();
            // A required group with no pick fails, and so does a group not marked Multiple with
            // more than one pick.
            if ((CommerceJson.ToBool(CommerceRecords.Get(group, "Required")) && picks.Count == 0)
                || (!CommerceJson.ToBool(CommerceRecords.Get(group, "Multiple")) && picks.Count > 1))
            {
                throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, $"{productName}: {name}");
            }
            foreach (AddonSelection pick in picks)
            {
                // Each pick must name a choice in its group. Prices are summed and the priced list
                // is returned: a Large at 2.00 plus extra cheese at 0.50 gives 2.50.
                Dictionary<string, object?> choice = (CommerceRecords.Get(group, "Choices") as List<object?> ?? []).OfType<Dictionary<string, object?>>()
                        .FirstOrDefault(c => SameValue(CommerceRecords.Get(c, "Name"), pick.Name))
                    ?? throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, $"{productName}: {name} {pick.Name}");
                decimal price = CommerceJson.ToDecimal(CommerceRecords.Get(choice, "Price"));
                total += price;
                priced.Add(new Dictionary<string, object?> { ["Group"] = name, ["Name"] = CommerceRecords.Get(choice, "Name"), ["Price"] = price });
            }
        }
        return (Money(total), priced);
    }
}
