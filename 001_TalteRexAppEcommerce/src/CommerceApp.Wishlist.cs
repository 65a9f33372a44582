/*
 * Serves a shop's storefront: guest order lookup by order number and e-mail, reading and toggling
 * a signed-in shopper's wishlist, and helpers that vet cart lines and shape cart responses. Each
 * public action runs inside Run and first calls RequireSelling, which fails when selling is off
 * and returns the settings that FormatMoney later uses. The wishlist actions then call
 * RequireShopper for the user id and DefaultWishlist to find that user's list. BuyableLines
 * filters incoming lines into buyable items plus problem entries, and DescribeCart or EmptyCart
 * turn a quote into a response with formatted money.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    /// <summary>
    /// Both an order number and an e-mail are required, and a wrong or missing value of either
    /// gives the same RECORD_NOT_FOUND, so the caller cannot tell which part failed.
    /// </summary>
    public Task<APIResult> GetOrderStatus(object obj)
        => Run(nameof(GetOrderStatus), async () =>
        {
            StoreSettings settings = await RequireSelling();
            // A null or unreadable payload becomes an empty model, which leaves both values null
            // and ends in not-found.
            OrderStatusModel request = CommerceJson.Read<OrderStatusModel>(obj) ?? new OrderStatusModel();
            string? number = CommerceJson.ToText(request.OrderNumber);
            string? email = CommerceJson.ToText(request.Email)?.ToLowerInvariant();
            // Several orders may share the number, and the first whose stored CustomerEmail
            // matches case-insensitively is taken; the lowercasing above does not change that
            // comparison.
            Dictionary<string, object?>? order = number == null || email == null ? null
                : (await Query(CommerceSchema.Orders, [Eq("OrderNumber", number)])).FirstOrDefault(o =>
                    string.Equals(CommerceJson.ToText(CommerceRecords.Get(o, "CustomerEmail")), email, StringComparison.OrdinalIgnoreCase));

            if (order == null)
            {
                throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, "Order");
            }

            // If the order record has no id, the item query runs with Guid.Empty.
            Guid orderId = CommerceRecords.Id(order) ?? Guid.Empty;
            // Each item is cut down to display fields, with the image made absolute and the line
            // total formatted in the store's currency.
            List<Dictionary<string, object?>> items = (await Query(CommerceSchema.OrderItems, [Eq("Order", orderId)]))
                .Select(i => new Dictionary<string, object?>
                {
                    ["Name"] = CommerceRecords.Get(i, "Name"),
                    ["VariantTitle"] = CommerceRecords.Get(i, "VariantTitle"),
                    ["Quantity"] = CommerceRecords.Get(i, "Quantity"),
                    ["Image"] = MediaAbsolute(CommerceJson.ToText(CommerceRecords.Get(i, "Image"))),
                    ["TotalText"] = FormatMoney(settings, CommerceJson.ToDecimal(CommerceRecords.Get(i, "Total"))),
                })
                .ToList();

            return SuccessCodes.Get().CommerceApp().ORDER_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                ["OrderNumber"] = CommerceRecords.Get(order, "OrderNumber"),
                ["Status"] = CommerceRecords.Get(order, "Status"),
                ["PaymentStatus"] = CommerceRecords.Get(order, "PaymentStatus"),
                ["FulfillmentStatus"] = CommerceRecords.Get(order, "FulfillmentStatus"),
                ["TrackingNumber"] = CommerceRecords.Get(order, "TrackingNumber"),
                ["TrackingUrl"] = CommerceRecords.Get(order, "TrackingUrl"),
                ["PlacedAt"] = CommerceRecords.Get(order, "PlacedAt"),
                ["GrandTotalText"] = FormatMoney(settings, CommerceJson.ToDecimal(CommerceRecords.Get(order, "GrandTotal"))),
                ["Items"] = items,
            });
        });

    /// <summary>
    /// Uses create: false, so a shopper with no wishlist gets an empty result and nothing is
    /// written.
    /// </summary>
    public Task<APIResult> GetWishlist(object obj)
        => Run(nameof(GetWishlist), async () =>
        {
            StoreSettings settings = await RequireSelling();
            Guid userId = await RequireShopper();
            Guid? listId = await DefaultWishlist(userId, create: false);
            List<Guid> saved = listId == null ? [] : await WishlistProductIds(listId.Value);
            // Only products returned by ActiveProducts are kept, so saved ids of products that are
            // no longer active are dropped from the response without an error.
            Dictionary<Guid, Dictionary<string, object?>> products = (await ActiveProducts())
                .Where(p => CommerceRecords.Id(p) is Guid id && saved.Contains(id))
                .ToDictionary(p => CommerceRecords.Id(p)!.Value);
            List<Dictionary<string, object?>> categories = await StorefrontCategories(settings);
            List<Dictionary<string, object?>> brands = await AllBrands();
            // Iterating saved rather than products keeps the order in which WishlistProductIds
            // returned the ids.
            List<Dictionary<string, object?>> response = saved
                .Where(products.ContainsKey)
                .Select(id => DescribeStorefrontProduct(products[id], settings, categories, brands))
                .ToList();

            return SuccessCodes.Get().CommerceApp().PRODUCTS_LOADED.GetAPIResult(response, new
            {
                ProductIds = response.Select(i => i.GetValueOrDefault("Id")?.ToString()).ToList(),
            });
        });

    /// <summary>
    /// The Product value may be a Guid or a slug, and Saved sets the desired state or, when null,
    /// toggles it.
    /// </summary>
    public Task<APIResult> SaveToWishlist(object obj)
        => Run(nameof(SaveToWishlist), async () =>
        {
            await RequireSelling();
            Guid userId = await RequireShopper();
            WishlistRequestModel request = CommerceJson.Read<WishlistRequestModel>(obj) ?? new WishlistRequestModel();
            string reference = CommerceJson.ToText(request.Product)
                ?? throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND);
            // A reference that parses as a Guid is matched only by id; any other reference is
            // matched by slug, ignoring case, so "red-mug" finds a product whose slug is
            // "Red-Mug".
            Dictionary<string, object?>? product = (await ActiveProducts()).FirstOrDefault(p =>
                Guid.TryParse(reference, out Guid id)
                    ? CommerceRecords.Id(p) == id
                    : string.Equals(CommerceJson.ToText(CommerceRecords.Get(p, "Slug")), reference, StringComparison.OrdinalIgnoreCase));

            // A missing product and a product without an id both give PRODUCT_NOT_FOUND.
            if ((product == null ? null : CommerceRecords.Id(product)) is not Guid productId)
            {
                throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND);
            }

            // create: true guarantees a wishlist id, so the null-forgiving Value is expected to
            // hold.
            Guid wishlistId = (await DefaultWishlist(userId, create: true))!.Value;
            List<Dictionary<string, object?>> matches = await Query(CommerceSchema.WishlistItems,
                [Eq("Wishlist", wishlistId), Eq("Product", productId)]);
            List<Guid> matchIds = matches.Select(CommerceRecords.Id).OfType<Guid>().ToList();
            // With Saved null, no existing row means save becomes true and a row is added, while
            // existing rows mean save becomes false and they are removed; an explicit true when
            // already saved, or false when absent, writes nothing.
            bool save = request.Saved ?? matchIds.Count == 0;

            if (save && matchIds.Count == 0)
            {
                await Insert(CommerceSchema.WishlistItems, new Dictionary<string, object?>
                {
                    ["Wishlist"] = wishlistId,
                    ["Product"] = productId,
                }, userId);
            }
            else if (!save && matchIds.Count > 0)
            {
                // Every matching row is deleted, so duplicate rows for the same product are
                // cleared as well.
                await Delete(CommerceSchema.WishlistItems, matchIds);
            }

            // The list is read again after the write so the returned ids show the stored state.
            List<Guid> current = await WishlistProductIds(wishlistId);
            return SuccessCodes.Get().CommerceApp().RECORD_SAVED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Product"] = productId.ToString(),
                ["Saved"] = save,
                ["ProductIds"] = current.Select(id => id.ToString()).ToList(),
            });
        });

    /// <summary>
    /// Guid.Empty from GetCurrentUserId is treated as not signed in.
    /// </summary>
    private async Task<Guid> RequireShopper()
    {
        Guid userId = await GetCurrentUserId();
        return userId == Guid.Empty ? throw Fail(ErrorCodes.Get().CommerceApp().SIGN_IN_REQUIRED) : userId;
    }

    /// <summary>
    /// Prefers a list flagged IsDefault and otherwise takes the first list found; when none exists
    /// and create is true, it inserts a default list named "Wishlist" that the user owns.
    /// </summary>
    private async Task<Guid?> DefaultWishlist(Guid userId, bool create)
    {
        List<Dictionary<string, object?>> lists = await Query(CommerceSchema.Wishlists,
            new() { Eq("UserId", userId) });
        Dictionary<string, object?>? list = lists.FirstOrDefault(l => CommerceJson.ToBool(CommerceRecords.Get(l, "IsDefault")))
            ?? lists.FirstOrDefault();

        if (list != null)
        {
            return CommerceRecords.Id(list);
        }

        if (!create)
        {
            return null;
        }

        Guid id = await Insert(CommerceSchema.Wishlists, new Dictionary<string, object?>
        {
            ["UserId"] = userId,
            ["Name"] = "Wishlist",
            ["IsDefault"] = true,
        }, userId);
        return id;
    }

    /// <summary>
    /// Product values that do not parse as Guids are skipped, and duplicates are collapsed while
    /// keeping the order of their first appearance.
    /// </summary>
    private async Task<List<Guid>> WishlistProductIds(Guid wishlistId)
    {
        List<Dictionary<string, object?>> rows = await Query(CommerceSchema.WishlistItems,
            [Eq("Wishlist", wishlistId)]);
        return rows
            .Select(i => CommerceJson.ToText(CommerceRecords.Get(i, "Product")))
            .Select(t => Guid.TryParse(t, out Guid id) ? id : (Guid?)null)
            .OfType<Guid>()
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// The returned settings are passed through WithSiteUrl, so callers receive those rather than
    /// the raw storefront settings.
    /// </summary>
    private async Task<StoreSettings> RequireSelling()
    {
        StoreSettings settings = await StorefrontSettings();

        if (!settings.Has("Selling"))
        {
            throw Fail(ErrorCodes.Get().CommerceApp().STOREFRONT_DISABLED);
        }

        return WithSiteUrl(settings);
    }

    /// <summary>
    /// Returns buyable lines and problem entries separately, so callers can quote the valid lines
    /// and still report the rejected ones.
    /// </summary>
    private async Task<(List<OrderItemInput> Items, List<Dictionary<string, object?>> Problems)> BuyableLines(List<OrderItemInput>? lines)
    {
        List<OrderItemInput> items = [];
        List<Dictionary<string, object?>> problems = [];

        // Lines with an empty product id or a quantity of zero or less are removed before Take, so
        // MaxCartLines counts only valid lines and any lines beyond it are dropped without a
        // problem entry.
        foreach (OrderItemInput line in (lines ?? []).Where(l => l.ProductId != Guid.Empty && l.Quantity > 0).Take(MaxCartLines))
        {
            // Each product is looked up one at a time, giving one query per line.
            Dictionary<string, object?>? product = await FindById(CommerceSchema.Products, line.ProductId);

            // The status must equal "Active" exactly; a missing product yields a problem whose
            // Name is null.
            if (product == null || CommerceJson.ToText(CommerceRecords.Get(product, "Status")) != "Active")
            {
                problems.Add(new Dictionary<string, object?>
                {
                    ["ProductId"] = line.ProductId,
                    ["VariantId"] = line.VariantId,
                    ["Name"] = product == null ? null : CommerceRecords.Get(product, "Name"),
                    ["Error"] = "PRODUCT_NOT_AVAILABLE",
                });
                continue;
            }

            // A new input is built rather than reusing the caller's line, and any quantity above
            // MaxLineQuantity is clamped to it.
            items.Add(new OrderItemInput
            {
                ProductId = line.ProductId,
                VariantId = line.VariantId,
                Quantity = Math.Min(line.Quantity, MaxLineQuantity),
                Addons = line.Addons,
            });
        }

        return (items, problems);
    }

    /// <summary>
    /// The quote must contain an Items key because the indexer is used, but a value of the wrong
    /// type becomes an empty list.
    /// </summary>
    private Dictionary<string, object?> DescribeCart(Dictionary<string, object?> quote, StoreSettings settings, List<Dictionary<string, object?>> problems)
    {
        // Each line is copied before text fields are added, so the quote's own line dictionaries
        // are not changed; a UnitPrice of 10 with an AddonsPrice of 2.5 is formatted as 12.5.
        List<Dictionary<string, object?>> items = [.. (quote["Items"] as IEnumerable<Dictionary<string, object?>> ?? [])
            .Select(line => new Dictionary<string, object?>(line)
            {
                ["Image"] = MediaAbsolute(CommerceJson.ToText(line.GetValueOrDefault("Image"))),
                ["UnitPriceText"] = FormatMoney(settings,
                    CommerceJson.ToDecimal(line.GetValueOrDefault("UnitPrice")) + CommerceJson.ToDecimal(line.GetValueOrDefault("AddonsPrice"))),
                ["TotalText"] = FormatMoney(settings, CommerceJson.ToDecimal(line.GetValueOrDefault("Total"))),
            })];

        // ItemsCount sums quantities rather than counting lines, so lines of 2 and 3 give 5.
        Dictionary<string, object?> response = new(quote)
        {
            ["Items"] = items,
            ["ItemsCount"] = items.Sum(i => CommerceJson.ToInt(i.GetValueOrDefault("Quantity"))),
            ["Currency"] = settings.Currency,
            ["Problems"] = problems,
        };

        // Adds a formatted Text twin for each total that the quote may carry.
        foreach (string key in new[] { "Subtotal", "DiscountTotal", "ShippingTotal", "TaxTotal", "GrandTotal" })
        {
            response[key + "Text"] = FormatMoney(settings, CommerceJson.ToDecimal(quote.GetValueOrDefault(key)));
        }

        return response;
    }

    /// <summary>
    /// Builds a zero-total cart with the same currency and problem list, but only subtotal and
    /// grand total, not the other totals that DescribeCart formats.
    /// </summary>
    private static Dictionary<string, object?> EmptyCart(StoreSettings settings, List<Dictionary<string, object?>> problems) => new()
    {
        ["Items"] = new List<object>(),
        ["ItemsCount"] = 0,
        ["Subtotal"] = 0m,
        ["GrandTotal"] = 0m,
        ["SubtotalText"] = FormatMoney(settings, 0m),
        ["GrandTotalText"] = FormatMoney(settings, 0m),
        ["Currency"] = settings.Currency,
        ["Problems"] = problems,
    };
}
