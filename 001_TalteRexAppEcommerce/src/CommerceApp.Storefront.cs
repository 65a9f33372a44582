/*
 * Turns raw catalog records, which are string-keyed dictionaries, into flat storefront shapes, and
 * supplies the helpers those shapes need. Product cards are built against category dictionaries
 * already shaped by StorefrontCategories and against raw brand records. Category product counts
 * come from the active product list, grouped by category and then summed over each category's
 * subtree. Settings, active products, categories and brands are all read through Cached, a static
 * store keyed by string. Concurrent callers inside one TTL window share a single load task, and
 * ClearStorefrontCache forces the next read back to the database.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;

namespace TalteRex.App.Ecommerce;

/// <summary>
/// Commerce catalog handlers.
/// </summary>
public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    /// <summary>
    /// Shapes a product for the public storefront: a flat front-end card with the
    /// effective price, primary and secondary image, stock state and lightweight
    /// category and brand references.
    /// </summary>
    private Dictionary<string, object?> DescribeStorefrontProduct(
        Dictionary<string, object?> product,
        StoreSettings settings,
        List<Dictionary<string, object?>> categories,
        List<Dictionary<string, object?>> brands)
    {
        // The product is on sale only when the regular price is above this price and this price is
        // positive, so a zero price never shows a discount.
        var price = EffectivePrice(product, 0m);
        var regular = RegularPrice(product);
        var onSale = regular > price && price > 0m;
        // Stock matters only when the store has the Inventory feature and the product's
        // TrackInventory flag is set, with true as the fallback for a missing flag.
        var tracked = settings.Has("Inventory")
            && CommerceJson.ToBool(CommerceRecords.Get(product, "TrackInventory"), true);
        // A product counts as in stock when stock isn't tracked, when backorders are allowed, or
        // when Stock is above zero.
        var inStock = !tracked
            || CommerceJson.ToBool(CommerceRecords.Get(product, "AllowBackorder"))
            || CommerceJson.ToInt(CommerceRecords.Get(product, "Stock")) > 0;
        // The slug falls back to the record id and then to an empty string, so the Url is always a
        // string.
        var slug = CommerceJson.ToText(CommerceRecords.Get(product, "Slug"))
            ?? CommerceRecords.Id(product)?.ToString()
            ?? string.Empty;
        var images = ProductImages(product).Select(MediaAbsolute).OfType<string>().ToList();
        var categoryId = CommerceJson.ToGuid(CommerceRecords.Get(product, "Category"));
        // The category is looked up in the list of categories already shaped for the storefront,
        // so its Url is reused as it is; an unknown or inactive category gives a null Category.
        var category = categoryId is null ? null : categories.FirstOrDefault(c => Equals(c["Id"], categoryId));
        var brandId = CommerceJson.ToGuid(CommerceRecords.Get(product, "Brand"));
        var brand = brandId is null ? null : brands.FirstOrDefault(b => CommerceRecords.Id(b) == brandId);
        // CanQuickAdd and NeedsOptions never both hold, and both are false when the product is
        // sold out. DiscountPercent rounds half to even: with a regular price of 40 and a price of
        // 35 the value is 12.5, which gives 12. With 80 and 60 it gives 25.
        return new Dictionary<string, object?>
        {
            ["Id"] = CommerceRecords.Id(product),
            ["Name"] = CommerceRecords.Get(product, "Name"),
            ["Slug"] = slug,
            ["Url"] = StorePath(settings.SeoProductPath, slug),
            ["Sku"] = CommerceRecords.Get(product, "Sku"),
            ["ShortDescription"] = CommerceRecords.Get(product, "ShortDescription"),
            ["Image"] = images.FirstOrDefault() ?? MediaAbsolute(settings.SeoDefaultImage),
            ["SecondImage"] = images.Skip(1).FirstOrDefault(),
            ["Price"] = price,
            ["PriceText"] = (CommerceJson.ToBool(CommerceRecords.Get(product, "HasVariants")) ? "From " : "")
                + FormatMoney(settings, price),
            ["CompareAtPrice"] = onSale ? regular : null,
            ["CompareAtPriceText"] = onSale ? FormatMoney(settings, regular) : null,
            ["OnSale"] = onSale,
            ["DiscountPercent"] = onSale ? (int)Math.Round((1 - price / regular) * 100) : null,
            ["InStock"] = inStock,
            ["SoldOut"] = !inStock,
            ["HasVariants"] = CommerceJson.ToBool(CommerceRecords.Get(product, "HasVariants")),
            // A quick-add click only adds a variantless product; the rest go to the product page.
            ["CanQuickAdd"] = inStock && !CommerceJson.ToBool(CommerceRecords.Get(product, "HasVariants")),
            ["NeedsOptions"] = inStock && CommerceJson.ToBool(CommerceRecords.Get(product, "HasVariants")),
            ["IsFeatured"] = CommerceJson.ToBool(CommerceRecords.Get(product, "IsFeatured")),
            ["Rating"] = CommerceRecords.Get(product, "Rating"),
            ["ReviewCount"] = CommerceRecords.Get(product, "ReviewCount"),
            ["Category"] = category is null ? null : new Dictionary<string, object?>
            {
                ["Id"] = category["Id"],
                ["Name"] = category["Name"],
                ["Slug"] = category["Slug"],
                ["Url"] = category["Url"]
            },
            ["Brand"] = brand is null ? null : new Dictionary<string, object?>
            {
                ["Id"] = CommerceRecords.Id(brand),
                ["Name"] = CommerceRecords.Get(brand, "Name"),
                ["Slug"] = CommerceRecords.Get(brand, "Slug")
            }
        };
    }

    /// <summary>
    /// Loads the active categories shaped for the storefront — image, icon, the
    /// parent id and the product count of the whole subtree.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> StorefrontCategories(StoreSettings settings)
    {
        // Only the cached active products feed the counts, so inactive products never add to any
        // category.
        var products = await ActiveProducts();
        // Direct products per category; a category's count includes its descendants.
        var direct = products
            .Select(p => CommerceJson.ToGuid(CommerceRecords.Get(p, "Category")))
            .OfType<Guid>()
            .GroupBy(id => id)
            .ToDictionary(g => g.Key, g => g.Count());

        var all = (await Cached("categories", () => Query(CommerceSchema.Categories)))!;
        // Inactive categories are left out here, so CategoryTree can't reach them or their
        // descendants. Their products are not counted into any ancestor.
        var categories = all
            .Where(c => CommerceJson.ToBool(CommerceRecords.Get(c, "IsActive"), true))
            .OrderBy(c => CommerceJson.ToInt(CommerceRecords.Get(c, "SortOrder")))
            .ThenBy(c => CommerceJson.ToText(CommerceRecords.Get(c, "Name")), StringComparer.OrdinalIgnoreCase)
            .Select(c => new Dictionary<string, object?>
            {
                ["Id"] = CommerceRecords.Id(c),
                ["Name"] = CommerceRecords.Get(c, "Name"),
                ["Slug"] = CommerceJson.ToText(CommerceRecords.Get(c, "Slug")) ?? CommerceRecords.Id(c).ToString() ?? string.Empty,
                ["Url"] = StorePath(settings.SeoCategoryPath, CommerceJson.ToText(CommerceRecords.Get(c, "Slug"))
                    ?? CommerceRecords.Id(c).ToString() ?? string.Empty),
                ["Description"] = CommerceRecords.Get(c, "Description"),
                ["Image"] = MediaAbsolute(CommerceJson.ToText(CommerceRecords.Get(c, "Image"))),
                ["Icon"] = CommerceRecords.Get(c, "Icon"),
                ["IsFeatured"] = CommerceJson.ToBool(CommerceRecords.Get(c, "IsFeatured")),
                ["ParentId"] = CommerceJson.ToGuid(CommerceRecords.Get(c, "Parent"))
            })
            .ToList();

        // A parent aggregates its own products and every descendant's.
        foreach (var category in categories)
        {
            // Each count is the sum of the direct counts over the category's subtree. Say A has 2
            // direct products, its child B has 3 and B's child C has 1; then A = 6, B = 4 and C =
            // 1.
            categories.First(c => Equals(c, category))["ProductCount"] = CategoryTree(categories, (Guid)category["Id"]!)
                .Sum(id => direct.GetValueOrDefault(id));
        }
        return categories;
    }

    /// <summary>A category together with all of its descendants.</summary>
    private static HashSet<Guid> CategoryTree(List<Dictionary<string, object?>> categories, Guid root)
    {
        // Each pass of the loop adds the listed categories whose parent is already in the set. The
        // loop stops after a pass adds nothing. Ids already present are skipped, so a parent cycle
        // still ends.
        var ids = new HashSet<Guid> { root };
        bool grew = true;
        while (grew)
        {
            var added = categories
                .Where(c => c["ParentId"] is Guid parent && ids.Contains(parent) && c["Id"] is Guid id && !ids.Contains(id))
                .Select(c => (Guid)c["Id"]!)
                .ToList();
            grew = added.Count > 0;
            ids.UnionWith(added);
        }
        return ids;
    }

    /// <summary>Finds a category shaped by <see cref="StorefrontCategories"/> by id or slug.</summary>
    private static Dictionary<string, object?>? FindCategoryIn(List<Dictionary<string, object?>> categories, string reference)
    {
        // A reference that parses as a Guid is matched only against Id, never against Slug. Any
        // other reference is compared with the slug, ignoring case.
        return categories.FirstOrDefault(c => Guid.TryParse(reference, out var id)
            ? Equals(c["Id"], id)
            : string.Equals(c["Slug"]?.ToString(), reference, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether a record matches an id or a slug reference.</summary>
    private static bool MatchesRef(Dictionary<string, object?> record, string reference)
    {
        // Same rule as FindCategoryIn, but it reads the id and slug of a raw record rather than a
        // shaped category.
        return Guid.TryParse(reference, out var id)
            ? CommerceRecords.Id(record) == id
            : string.Equals(CommerceJson.ToText(CommerceRecords.Get(record, "Slug")), reference, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Renders a storefront path from a pattern with a {slug} placeholder.</summary>
    private static string StorePath(string? pattern, string slug)
    {
        // A blank pattern becomes /{slug}. The slug is URI-escaped, so pattern /p/{slug} with slug
        // "red shoe" gives /p/red%20shoe.
        var path = (string.IsNullOrWhiteSpace(pattern) ? "/{slug}" : pattern!)
            .Replace("{slug}", Uri.EscapeDataString(slug));
        // A leading slash is added when missing: pattern shop/{slug} gives /shop/...
        return path.StartsWith('/') ? path : "/" + path;
    }

    /// <summary>Parses a person-typed price range like <c>60-140</c>, <c>60-</c> or <c>-140</c>.</summary>
    private static (decimal? FromPrice, decimal? ToPrice)? ParsePriceRange(string? text)
    {
        var value = CommerceJson.ToText(text);
        // Only the first dash splits the text. "10-20-30" gives from 10, and "20-30" fails to
        // parse as the upper bound, so the result is (10, null). "-5-10" yields null because
        // neither side parses.
        var parts = value?.Split('-', 2);
        if (parts is not { Length: 2 })
            return null;

        decimal? from = decimal.TryParse(parts[0], System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var lower) ? lower : null;
        decimal? to = decimal.TryParse(parts[1], System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var upper) ? upper : null;
        // A range needs at least one readable bound: "60-" gives (60, null) and "-" gives null.
        return from is null && to is null ? null : (from, to);
    }

    /// <summary>Whether a price falls inside an optionally-open [from; to) range.</summary>
    private static bool InPriceRange(decimal price, decimal? from, decimal? to)
        => (from is null || price >= from.Value) && (to is null || price < to.Value);

    /// <summary>Price boundaries for an automatic filter: <paramref name="count"/> ranges over the sorted prices.</summary>
    private static List<decimal> AutoPriceSteps(List<decimal> sorted, int count)
    {
        // No steps are produced for fewer than two prices or when all prices are equal.
        var steps = new List<decimal>();
        if (sorted.Count < 2 || sorted[0] == sorted[^1])
            return steps;

        // Boundaries are taken at the evenly spaced positions Count*i/count, then rounded by
        // NicePrice. For ten prices 5, 8, 12, 20, 25, 40, 60, 90, 120, 200 and a count of 4,
        // positions 2, 5 and 7 give 12, 40 and 90, which round to 10, 40 and 90.
        for (int i = 1; i < count; i++)
        {
            var step = NicePrice(sorted[(int)Math.Floor((double)sorted.Count * i / count)]);
            // Steps that are not above the lowest price, above the highest price, or duplicated
            // after rounding are dropped, so fewer than count-1 steps can come back.
            if (step > sorted[0] && step <= sorted[^1] && !steps.Contains(step))
                steps.Add(step);
        }
        steps.Sort();
        return steps;
    }

    /// <summary>Rounds a price to the nearest multiple of half its power of ten, e.g. 13 → 15, 120 → 100.</summary>
    private static decimal NicePrice(decimal price)
    {
        if (price <= 0)
            return 0;

        // The magnitude is the power of ten at or below the price, for example 10 for 13 and 0.1
        // for 0.3. Halves are rounded away from zero: 12.5 gives 2.5 halves of 5, which rounds to
        // 3, giving 15.
        decimal magnitude = (decimal)Math.Pow(10, Math.Floor(Math.Log10((double)price)));
        return Math.Max(magnitude / 2, Math.Round(price / (magnitude / 2), MidpointRounding.AwayFromZero) * (magnitude / 2));
    }

    /// <summary>Formats an amount in the store currency.</summary>
    private static string FormatMoney(StoreSettings settings, decimal amount)
    {
        // The decimal places are clamped to 0–4, and invariant N formatting adds comma group
        // separators. A symbol of $ gives "$ 1,234.50"; with no symbol the currency code follows
        // the number, as in "1,234.50 EUR".
        var number = amount.ToString("N" + Math.Clamp(settings.CurrencyDecimals, 0, 4), System.Globalization.CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(settings.CurrencySymbol) ? $"{number} {settings.Currency}" : $"{settings.CurrencySymbol} {number}";
    }

    /// <summary>A plain invariant price text without trailing zeros.</summary>
    private static string Invariant(decimal value) => value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A price-boundary label that drops the decimals of whole amounts, e.g. 45.00 → $ 45.</summary>
    private static string PriceLabel(StoreSettings settings, decimal amount)
    {
        // Whole amounts use N0, so 45 shows as "$ 45", while 45.5 with two decimals shows as "$
        // 45.50".
        var number = amount.ToString(amount == Math.Floor(amount) ? "N0" : "N" + Math.Clamp(settings.CurrencyDecimals, 0, 4), System.Globalization.CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(settings.CurrencySymbol) ? $"{number} {settings.Currency}" : $"{settings.CurrencySymbol} {number}";
    }

    /// <summary>
    /// The value is cut to its first max characters; null and shorter values pass through
    /// unchanged.
    /// </summary>
    private static string? Clip(string? value, int max) => value is not null && value.Length > max ? value[..max] : value;

    // ------------------------------------------------------------------ cache

    /// <summary>Runs <paramref name="load"/> at most once per TTL window per key.</summary>
    private static async Task<T?> Cached<T>(string key, Func<Task<T?>> load) where T : class
    {
        // Each entry pairs its start time with the load task. A caller inside the TTL reuses the
        // existing task, even one still running, and an expired entry is replaced by a new load.
        var now = DateTime.UtcNow;
        var entry = StorefrontCache.AddOrUpdate(key,
            _ => (now, Task.Run<object?>(async () => await load())),
            (_, existing) => now - existing.At < StorefrontCacheTtl ? existing : (now, Task.Run<object?>(async () => await load())));
        try
        {
            // The result is cast to T, so each key has to be read with one type everywhere.
            return (T?)await entry.Task;
        }
        catch
        {
            // Failed loads must not be cached.
            StorefrontCache.TryRemove(new KeyValuePair<string, (DateTime, Task<object?>)>(key, entry));
            // The key is removed only while it still maps to this failed entry, so a newer entry
            // stored meanwhile is kept.
            throw;
        }
    }

    /// <summary>Drops every cached read; the next request queries the database.</summary>
    private static void ClearStorefrontCache() => StorefrontCache.Clear();

    /// <summary>The store settings row, cached.</summary>
    private async Task<StoreSettings> StorefrontSettings()
    {
        // The single settings row is wrapped in a list so it fits Cached's reference-type result.
        // A missing row is cached as an empty list, and ParseSettings then receives null.
        var rows = await Cached("settings", async () =>
        {
            var row = await GetSettingsRow();
            return (List<Dictionary<string, object?>>?)(row is null ? new List<Dictionary<string, object?>>() : new() { row });
        });
        return ParseSettings(rows!.FirstOrDefault());
    }

    /// <summary>All products that may be shown publicly, cached.</summary>
    private async Task<List<Dictionary<string, object?>>> ActiveProducts()
    {
        // The Status filter runs in the query and its result is cached. The IsActive check, with
        // true as the fallback, is applied again on every call.
        var rows = await Cached("products:active", () => Query(CommerceSchema.Products,
            new List<DatabaseQuerySearchItem> { Eq("Status", "Active") }));
        return rows!.Where(p => CommerceJson.ToBool(CommerceRecords.Get(p, "IsActive"), true)).ToList();
    }

    /// <summary>All brands, cached.</summary>
    private Task<List<Dictionary<string, object?>>> AllBrands()
        => Cached("brands", () => Query(CommerceSchema.Brands))!;
}
