/*
 * Lists catalog products and saves products with their variants and age-group links, each
 * operation running its body through Run under its own name. GetProducts turns status, brand and
 * featured flag into database equality conditions, then narrows the results in memory by a
 * category set and by specification values before sorting, paging and optionally attaching
 * variants. SpecificationValues flattens one stored specification into strings so those filters
 * can compare them. SaveProduct coerces product and variant data while gathering every invalid
 * field name, fills defaults for new products or drops review counters on updates, and checks
 * status and prices. It then writes the product and rewrites its age-group links before returning
 * the reloaded product.
 */
using System.Text.Json;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Ecommerce;

/// <summary>
/// Catalog — products and their variants.
/// </summary>
public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    // ---------------------------------------------------------------- products ---

    public Task<APIResult?> GetProducts(object? obj)
    {
        return Run("GetProducts", async () =>
        {
            var request = CommerceJson.Read<GetProductsModel>(obj) ?? new GetProductsModel();

            var conditions = new List<DatabaseQuerySearchItem>();
            // A missing status means only Active products; "All" in any letter case removes the
            // status condition entirely.
            var status = CommerceJson.ToText(request.Status) ?? "Active";
            if (!string.Equals(status, "All", StringComparison.OrdinalIgnoreCase))
            {
                conditions.Add(Eq("Status", status));
            }
            // Guid.Empty is treated the same as no brand given, so it never filters.
            if (request.Brand is { } brand && brand != Guid.Empty)
            {
                conditions.Add(Eq("Brand", brand));
            }
            if (request.IsFeatured is { } featured)
            {
                conditions.Add(Eq("IsFeatured", featured));
            }

            // Stays null when no category is requested, which later skips the in-memory category
            // filter; otherwise it holds the requested category and, optionally, all of its
            // descendants.
            HashSet<Guid>? categoryIds = null;
            if (request.Category is { } category && category != Guid.Empty)
            {
                categoryIds = new HashSet<Guid> { category };
                if (request.IncludeSubcategories)
                {
                    // Walk the tree level by level.
                    var all = await Query(CommerceSchema.Categories);
                    // Each pass adds categories whose parent is already in the set and stops once
                    // a pass adds nothing. For A→B→C, pass one adds B, pass two adds C, and pass
                    // three finds none. Skipping ids already in the set also ends the loop if
                    // parents form a cycle.
                    bool grew = true;
                    while (grew)
                    {
                        var found = all
                            .Where(c => CommerceJson.ToGuid(CommerceRecords.Get(c, "Parent")) is { } p && categoryIds.Contains(p))
                            .Select(c => CommerceRecords.Id(c) ?? Guid.Empty)
                            .Where(id => id != Guid.Empty && !categoryIds.Contains(id))
                            .ToList();
                        grew = found.Count > 0;
                        categoryIds.UnionWith(found);
                    }
                }
                else
                {
                    conditions.Add(Eq("Category", category));
                }
            }

            // Deferred sequence: the category and specification filters below only stack up here
            // and are evaluated once, at the ToList before sorting.
            IEnumerable<Dictionary<string, object?>> products = await Query(CommerceSchema.Products, conditions);

            if (categoryIds != null)
            {
                // Products whose Category is missing or not a Guid are dropped.
                products = products.Where(p => CommerceJson.ToGuid(CommerceRecords.Get(p, "Category")) is { } c && categoryIds.Contains(c));
            }

            foreach (var filter in request.Specifications ?? new Dictionary<string, JsonElement>())
            {
                // An array filter value matches if any element matches, and a scalar is wrapped as
                // a one-item list. Values are compared as text ignoring case, with null becoming
                // an empty string.
                var wanted = (CommerceJson.ToClr(filter.Value) is List<object> list ? list : new List<object?>
                {
                    CommerceJson.ToClr(filter.Value),
                })
                    .Select(v => v?.ToString() ?? "")
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Each specification adds another Where, so a product must match every filter key
                // (AND) but only one value per key (OR).
                products = products.Where(p => SpecificationValues(p, filter.Key).Any(wanted.Contains));
            }

            var select = request.SelectSettings ?? new SelectSettings();
            var sorted = products.ToList();
            // OrderDescendingBy wins over OrderBy when both are set. With neither set, featured
            // products come first and are then ordered by name, ignoring case.
            if (!string.IsNullOrWhiteSpace(select.OrderDescendingBy))
            {
                sorted = sorted.OrderByDescending(p => CommerceRecords.Get(p, select.OrderDescendingBy), SortComparer.Instance).ToList();
            }
            else if (!string.IsNullOrWhiteSpace(select.OrderBy))
            {
                sorted = sorted.OrderBy(p => CommerceRecords.Get(p, select.OrderBy), SortComparer.Instance).ToList();
            }
            else
            {
                sorted = sorted
                    .OrderByDescending(p => CommerceJson.ToBool(CommerceRecords.Get(p, "IsFeatured")))
                    .ThenBy(p => CommerceJson.ToText(CommerceRecords.Get(p, "Name")), StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            var total = sorted.Count;
            // A page size of zero or less puts everything on one page. The Math.Max keeps it at
            // least 1, so an empty result gives pageSize 1 and avoids dividing by zero below.
            var pageSize = select.PageSize > 0 ? select.PageSize : Math.Max(total, 1);
            // Pages below 1 are clamped to 1; a page past the end returns no items but still
            // reports the full Total.
            var page = Math.Max(select.Page, 1);
            var items = sorted.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            if (request.IncludeVariants)
            {
                foreach (var product in items)
                {
                    var productId = CommerceRecords.Id(product) ?? Guid.Empty;
                    // Runs one variant query per product on the current page only. Products not
                    // flagged HasVariants get an empty list rather than no key, and variants are
                    // ordered by SortOrder.
                    product["Variants"] = CommerceJson.ToBool(CommerceRecords.Get(product, "HasVariants"))
                        ? (await Query(CommerceSchema.Variants, new List<DatabaseQuerySearchItem> { Eq("Product", productId) }))
                            .OrderBy(v => CommerceJson.ToInt(CommerceRecords.Get(v, "SortOrder")))
                            .ToList()
                        : new List<Dictionary<string, object?>>();
                }
            }

            // Example: 25 matches with page size 10 gives PageCount ceil(2.5) = 3.
            return SuccessCodes.Get().CommerceApp().PRODUCTS_LOADED.GetAPIResult(items, new
            {
                Pagination = new Pagination
                {
                    Page = page,
                    PageSize = pageSize,
                    PageCount = (int)Math.Ceiling(total / (double)pageSize),
                    Total = total,
                },
            });
        });
    }

    /// <summary>Values a product offers under one specification, whether it was stored as a single
    /// value or a list of values, and as text, number or boolean.</summary>
    private static IEnumerable<string> SpecificationValues(Dictionary<string, object?> product, string code)
    {
        // A product without a specifications dictionary yields nothing, so it fails every
        // specification filter.
        if (CommerceRecords.Get(product, "Specifications") is not Dictionary<string, object?> specs)
        {
            yield break;
        }

        // The key is matched ignoring case, and a missing key leaves Value null, which yields no
        // values.
        var value = specs.FirstOrDefault(pair => string.Equals(pair.Key, code, StringComparison.OrdinalIgnoreCase)).Value;
        switch (value)
        {
            case null:
                yield break;
            case List<object?> list:
                foreach (var item in list)
                {
                    yield return item?.ToString() ?? "";
                }
                yield break;
            case bool flag:
                // Gives lowercase text, which still matches "True" or "true" in the request
                // because the wanted set ignores case.
                yield return flag ? "true" : "false";
                yield break;
            default:
                yield return value.ToString() ?? "";
                yield break;
        }
    }

    public Task<APIResult?> SaveProduct(object? obj)
    {
        return Run("SaveProduct", async () =>
        {
            var request = CommerceJson.Read<SaveProductModel>(obj) ?? new SaveProductModel();
            Dictionary<string, object?>? existing = null;
            // A non-empty Id means an update and must refer to an existing product; a null or
            // empty Id creates a new one.
            if (request.Id is { } productId && productId != Guid.Empty)
            {
                existing = await FindById(CommerceSchema.Products, productId)
                    ?? throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND);
            }

            var invalid = new List<string>();
            // One list collects invalid field names from the product and from every variant, so a
            // single error reports them all.
            var values = CommerceRecords.Coerce(CommerceSchema.Products, request.Data, invalid);
            List<Dictionary<string, object?>>? variants = null;
            if (request.Variants != null)
            {
                variants = new List<Dictionary<string, object?>>();
                foreach (var variant in request.Variants)
                {
                    var record = CommerceRecords.Coerce(CommerceSchema.Variants, variant, invalid);
                    // A variant keeps its Id only when the supplied value converts to a Guid.
                    if (variant.TryGetValue("Id", out var rawId) && CommerceJson.ToGuid(CommerceJson.ToClr(rawId)) is { } variantId)
                    {
                        record["Id"] = variantId;
                    }
                    variants.Add(record);
                }
            }
            if (invalid.Count > 0)
            {
                // Distinct stops a field that is invalid in several variants from being listed
                // once per variant.
                throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, string.Join(",", invalid.Distinct()));
            }

            var settings = await ReadSettings();

            // TryAdd keeps any value the caller sent. Rating, ReviewCount and SoldCount are always
            // forced to zero, even if supplied.
            if (existing == null)
            {
                // New products start life as a draft, with the store's own defaults.
                values.TryAdd("Status", "Draft");
                values.TryAdd("ProductType", settings.DefaultProductType);
                values.TryAdd("Unit", settings.DefaultUnit);
                values.TryAdd("IsTaxable", true);
                values.TryAdd("IsActive", true);
                values.TryAdd("Currency", settings.Currency);
                // Inventory is tracked by default only when the store's settings report an
                // "Inventory" entry.
                values.TryAdd("TrackInventory", settings.Has("Inventory"));
                values.TryAdd("Stock", 0);
                values.TryAdd("MinOrderQty", 1);
                values["Rating"] = 0m;
                values["ReviewCount"] = 0;
                values["SoldCount"] = 0;
            }
            else
            {
                // Ratings accumulate from reviews; a manual save must not reset them.
                values.Remove("Rating");
                values.Remove("ReviewCount");
                values.Remove("SoldCount");
            }

            await PrepareRecord(CommerceSchema.Products, values, existing);
            TrackSlugRedirect(values, existing);

            // These checks run after PrepareRecord and TrackSlugRedirect, so they see the final
            // values. A null status is accepted.
            var status = CommerceJson.ToText(CommerceRecords.Get(values, "Status"));
            if (status != null && !ProductStatus.All.Contains(status))
            {
                throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, "Status");
            }
            foreach (var field in new[] { "Price", "SalePrice", "CompareAtPrice", "CostPrice" })
            {
                // Only negative decimal values are rejected: zero passes, and values of other
                // types are not checked here.
                if (values.TryGetValue(field, out var amount) && amount is decimal and < 0)
                {
                    throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, field);
                }
            }

            // The last argument is true for any supplied variant list, even an empty one, and
            // false only when Variants was omitted.
            var id = await WriteProduct(existing, values, variants, variants != null);

            // Omitting AgeGroupIds leaves existing links untouched, while an empty list deletes
            // them all.
            if (request.AgeGroupIds != null)
            {
                // Age suitability is a property of the product as a whole, so the links are rewritten
                // wholesale. Ids are kept only if the age group exists.
                var links = await Query(CommerceSchema.ProductAgeGroups, new List<DatabaseQuerySearchItem> { Eq("Product", id) });
                await Delete(CommerceSchema.ProductAgeGroups, links.Select(r => CommerceRecords.Id(r) ?? Guid.Empty));

                // Empty and repeated ids are skipped, and ids with no matching age group are
                // dropped without an error.
                foreach (var ageGroupId in request.AgeGroupIds.Where(x => x != Guid.Empty).Distinct())
                {
                    if (await FindById(CommerceSchema.AgeGroups, ageGroupId) != null)
                    {
                        await Insert(CommerceSchema.ProductAgeGroups, new Dictionary<string, object?>
                        {
                            ["Product"] = id,
                            ["AgeGroup"] = ageGroupId,
                        });
                    }
                }
            }

            // Returns the product reloaded by id rather than the values just written.
            return SuccessCodes.Get().CommerceApp().PRODUCT_SAVED.GetAPIResult(await LoadProduct(id));
        });
    }
}
