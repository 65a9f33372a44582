/*
 * Three storefront endpoints each run inside Run under their own name, first await RequireSelling
 * for the StoreSettings, and read their request model from obj, falling back to an empty model
 * when nothing can be read. All of them start from the category dictionaries returned by
 * StorefrontCategories, and resolve a category reference with FindCategoryIn and its id set with
 * CategoryTree. The catalog and the price-range endpoints filter ActiveProducts through the same
 * category and InPriceRange tests on EffectivePrice, so the counts shown next to each range match
 * what the catalog returns. Filters are chained lazily and only run when the sequence is sorted or
 * counted.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Models;
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    // ---------- Storefront: Product Filters ----------

    public Task<APIResult> GetStorefrontCategories(object? obj)
    {
        return Run("GetStorefrontCategories", async () =>
        {
            StoreSettings settings = await RequireSelling();
            StorefrontCategoriesModel request = CommerceJson.Read<StorefrontCategoriesModel>(obj) ?? new StorefrontCategoriesModel();
            List<Dictionary<string, object?>> tree = await StorefrontCategories(settings);

            // Starts from the whole tree. A slug narrows it to the single matched category, or to
            // nothing when the slug is unknown, rather than being ignored.
            IEnumerable<Dictionary<string, object?>> categories = tree;
            var scope = CommerceJson.ToText(request.Slug);
            if (scope != null)
            {
                var scoped = FindCategoryIn(tree, scope);
                categories = scoped == null ? [] : [scoped];
            }
            // A category with a null ParentId counts as top level.
            if (request.TopLevelOnly) categories = categories.Where(c => c["ParentId"] == null);
            // Only an explicit true filters. A null or false Featured keeps every category.
            if (request.Featured == true) categories = categories.Where(c => CommerceJson.ToBool(c["IsFeatured"]));
            var parent = CommerceJson.ToText(request.Parent);
            if (parent != null)
            {
                var found = FindCategoryIn(tree, parent);
                // An unknown parent empties the result. This runs after the slug scope, so a
                // request with both a slug and a parent returns the slugged category only when it
                // is a child of that parent.
                categories = found == null ? [] : categories.Where(c => Equals(c["ParentId"], found["Id"]));
            }
            // A Limit of zero or less means no limit.
            if (request.Limit > 0) categories = categories.Take(request.Limit);

            return App.RECORDS_LOADED.GetAPIResult(categories.ToList());
        });
    }

    public Task<APIResult> GetCatalog(object? obj)
    {
        return Run("GetCatalog", async () =>
        {
            StoreSettings settings = await RequireSelling();
            GetCatalogModel request = CommerceJson.Read<GetCatalogModel>(obj) ?? new GetCatalogModel();

            List<Dictionary<string, object?>> categories = await StorefrontCategories(settings);
            // The active brands are used both to resolve the brand filter and to describe each
            // product on the page.
            List<Dictionary<string, object?>> brands = (await AllBrands()).Where(b => CommerceJson.ToBool(CommerceRecords.Get(b, "IsActive"), true)).ToList();
            IEnumerable<Dictionary<string, object?>> products = await ActiveProducts();

            Dictionary<string, object?>? category = null;
            var categoryRef = CommerceJson.ToText(request.Category);
            if (categoryRef != null)
            {
                category = FindCategoryIn(categories, categoryRef);
                if (category == null)
                {
                    // An unknown category reference gives an empty catalog instead of an
                    // unfiltered one. The Category in the response then stays null.
                    products = [];
                }
                else
                {
                    // A product matches when its Category id is in the id set that CategoryTree
                    // returns for the matched category.
                    var ids = CategoryTree(categories, (Guid)category["Id"]!);
                    products = products.Where(p => CommerceJson.ToGuid(CommerceRecords.Get(p, "Category")) is Guid id && ids.Contains(id));
                }
            }

            var brandRef = CommerceJson.ToText(request.Brand);
            if (brandRef != null)
            {
                var matchedBrand = brands.FirstOrDefault(b => MatchesRef(b, brandRef));
                // An unknown brand reference is not ignored. Products are compared against
                // Guid.Empty instead.
                var brandId = matchedBrand == null ? Guid.Empty : CommerceRecords.Id(matchedBrand) ?? Guid.Empty;
                products = products.Where(p => CommerceJson.ToGuid(CommerceRecords.Get(p, "Brand")) == brandId);
            }

            var search = CommerceJson.ToText(request.Search);
            if (search != null)
            {
                // Each lowercased word must appear, as an ordinal substring, somewhere in the
                // joined Name, Sku, ShortDescription and Tags text. Tags held as a list are joined
                // with spaces. For example, "red shirt" matches a product named "Shirt - Red"
                // because both words occur.
                var words = search.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                products = products.Where(p =>
                {
                    var text = string.Join(' ',
                        (new[] { "Name", "Sku", "ShortDescription", "Tags" }).Select(f => CommerceRecords.Get(p, f) is List<object?> l ? string.Join(' ', l) : CommerceJson.ToText(CommerceRecords.Get(p, f)) ?? "")).ToLowerInvariant();
                    return words.All(text.Contains);
                });
            }

            if (request.Featured == true) products = products.Where(p => CommerceJson.ToBool(CommerceRecords.Get(p, "IsFeatured")));
            // A product is on sale when its RegularPrice exceeds its EffectivePrice.
            if (request.OnSale == true) products = products.Where(p => RegularPrice(p) > EffectivePrice(p));
            if (request.MinPrice is decimal min) products = products.Where(p => EffectivePrice(p) >= min);
            if (request.MaxPrice is decimal max) products = products.Where(p => EffectivePrice(p) <= max);

            // Both bounds from ParsePriceRange go through InPriceRange, the same test
            // GetStorefrontPriceRanges uses to count each range.
            if (ParsePriceRange(request.Price) is { } priceRange)
            products = products.Where(p => InPriceRange(EffectivePrice(p), priceRange.Item1, priceRange.Item2));

            // Drops only the product whose id equals Exclude. Products without a readable id are
            // kept.
            if (request.Exclude is Guid exclude) products = products.Where(p => CommerceRecords.Id(p) is not Guid id || id != exclude);

            // A missing or unrecognised Sort key falls through to the default ordering: featured
            // first, then SoldCount descending, then Name without regard to case. "newest" reads
            // CreatedOn and falls back to CreatedAt.
            var sortKey = CommerceJson.ToText(request.Sort)?.ToLowerInvariant() ?? "featured";
            List<Dictionary<string, object?>> sorted = sortKey switch
            {
                "newest" => products.OrderByDescending(p => CommerceRecords.Get(p, "CreatedOn") ?? CommerceRecords.Get(p, "CreatedAt"), SortComparer.Instance).ToList(),
                "price-asc" => products.OrderBy(p => EffectivePrice(p)).ToList(),
                "price-desc" => products.OrderByDescending(p => EffectivePrice(p)).ToList(),
                "name" => products.OrderBy(p => CommerceJson.ToText(CommerceRecords.Get(p, "Name")), StringComparer.OrdinalIgnoreCase).ToList(),
                "popular" => products.OrderByDescending(p => CommerceJson.ToInt(CommerceRecords.Get(p, "SoldCount"))).ToList(),
                "rating" => products.OrderByDescending(p => CommerceJson.ToDecimal(CommerceRecords.Get(p, "Rating"))).ToList(),
                _ => products.OrderByDescending(p => CommerceJson.ToBool(CommerceRecords.Get(p, "IsFeatured")))
                    .ThenByDescending(p => CommerceJson.ToInt(CommerceRecords.Get(p, "SoldCount")))
                    .ThenBy(p => CommerceJson.ToText(CommerceRecords.Get(p, "Name")), StringComparer.OrdinalIgnoreCase).ToList()
            };

            // The total is taken after every filter but before paging, so the pagination describes
            // the filtered catalog.
            var total = sorted.Count;
            // PageSize defaults to 24 and is kept between 1 and 100, and Page is at least 1. For
            // example, with 50 products and a page size of 24, PageCount is 3 and page 3 skips 48
            // and returns 2. A page past the end returns no items but still reports the full
            // total.
            var pageSize = Math.Clamp(request.PageSize ?? 24, 1, 100);
            var page = Math.Max(request.Page ?? 1, 1);
            List<Dictionary<string, object?>> items = sorted.Skip((page - 1) * pageSize).Take(pageSize)
                .Select(p => DescribeStorefrontProduct(p, settings, categories, brands)).ToList();

            return App.PRODUCTS_LOADED.GetAPIResult(items, new
            {
                Pagination = new Pagination
                {
                    Page = page, PageSize = pageSize, PageCount = (int)Math.Ceiling(total / (double)pageSize), Total = total
                },
                Category = category
            });
        });
    }

    public Task<APIResult> GetStorefrontPriceRanges(object? obj)
    {
        return Run("GetStorefrontPriceRanges", async () =>
        {
            StoreSettings settings = await RequireSelling();
            StorefrontPriceRangesModel request = CommerceJson.Read<StorefrontPriceRangesModel>(obj) ?? new StorefrontPriceRangesModel();

            IEnumerable<Dictionary<string, object?>> products = await ActiveProducts();
            var categoryRef = CommerceJson.ToText(request.Category);
            if (categoryRef != null)
            {
                var tree = await StorefrontCategories(settings);
                var category = FindCategoryIn(tree, categoryRef);
                // An unknown category gives an empty id set, so no product passes and no ranges
                // are returned.
                var ids = category != null ? CategoryTree(tree, (Guid)category["Id"]!) : [];
                products = products.Where(p => CommerceJson.ToGuid(CommerceRecords.Get(p, "Category")) is Guid id && ids.Contains(id));
            }

            // Prices are sorted ascending before they are counted and passed to AutoPriceSteps.
            List<decimal> prices = products.Select(p => EffectivePrice(p)).OrderBy(p => p).ToList();
            // Configured steps are parsed with the invariant culture after commas are stripped, so
            // "1,000" becomes 1000. Unparseable or non-positive values are dropped, and the rest
            // are de-duplicated and sorted.
            List<decimal> steps = settings.PriceFilterSteps
                .Select(s => decimal.TryParse(s?.Replace(",", "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : -1m)
                .Where(v => v > 0).Distinct().OrderBy(v => v).ToList();
            // Only when no configured step survives are steps computed from the prices. The
            // requested Count defaults to 4 and is kept between 2 and 6.
            if (steps.Count == 0) steps = AutoPriceSteps(prices, Math.Clamp(request.Count > 0 ? request.Count : 4, 2, 6));

            var selected = CommerceJson.ToText(request.Selected);
            var ranges = new List<Dictionary<string, object?>>();
            // The loop makes steps.Count + 1 ranges: one below the first step, one between each
            // pair of adjacent steps, and one from the last step up. For example, steps 25 and 50
            // give (none, 25), (25, 50) and (50, none). With no steps at all, a single unbounded
            // "All prices" range is made.
            for (var i = 0; i <= steps.Count; i++)
            {
                decimal? from = i == 0 ? null : steps[i - 1];
                decimal? to = i == steps.Count ? null : steps[i];
                var count = prices.Count(p => InPriceRange(p, from, to));
                // Empty ranges are left out, so the list only offers ranges that hold at least one
                // product.
                if (count == 0) continue;
                // The Value leaves an open bound empty, for example "-25", "25-50" or "50-".
                var value = (from == null ? "" : Invariant(from.Value)) + "-" + (to == null ? "" : Invariant(to.Value));
                var label = from == null && to == null ? "All prices"
                    : from == null ? "Under " + PriceLabel(settings, to!.Value)
                    : to == null ? PriceLabel(settings, from.Value) + " & up"
                    : PriceLabel(settings, from.Value) + " – " + PriceLabel(settings, to.Value);
                // Selection is an exact ordinal match against the built Value string, and it sets
                // the "is-selected" State.
                var isSelected = string.Equals(value, selected, StringComparison.Ordinal);
                ranges.Add(new Dictionary<string, object?>
                {
                    ["Value"] = value, ["Label"] = label, ["Count"] = count,
                    ["IsSelected"] = isSelected, ["State"] = isSelected ? "is-selected" : ""
                });
            }
            return App.RECORDS_LOADED.GetAPIResult(ranges);
        });
    }
}
