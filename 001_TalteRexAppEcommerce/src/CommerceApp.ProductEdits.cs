using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
#if false // repeat: the build takes GetProducts, SpecificationValues and SaveProduct from CommerceApp.Products.cs (its SaveProduct also links age groups and tracks slug redirects)
    /// <summary>
    /// GetProducts
    /// </summary>
    /// <param name="obj">GetProductsModel</param>
    /// <returns>APIResult with Products list and Pagination</returns>
    public Task<APIResult> GetProducts(object obj) => Run("GetProducts", async () =>
    {
        GetProductsModel request = CommerceJson.Read<GetProductsModel>(obj) ?? new GetProductsModel();

        List<DatabaseQuerySearchItem> conditions = new List<DatabaseQuerySearchItem>();
        string status = CommerceJson.ToText(request.Status) ?? "Active";

        if (!string.Equals(status, "All", StringComparison.OrdinalIgnoreCase))
        {
            conditions.Add(Eq("Status", status));
        }
        if (request.Brand is Guid brandId && brandId != Guid.Empty)
        {
            conditions.Add(Eq("Brand", brandId));
        }
        if (request.IsFeatured is not null)
        {
            conditions.Add(Eq("IsFeatured", request.IsFeatured.Value));
        }

        HashSet<Guid>? categoryIds = null;
        if (request.Category is Guid categoryId && categoryId != Guid.Empty)
        {
            categoryIds = new HashSet<Guid>();
            categoryIds.Add(categoryId);
            if (request.IncludeSubcategories)
            {
                List<Dictionary<string, object?>> allCategories = await Query(CommerceSchema.Categories, null, null);
                bool grew = true;
                while (grew)
                {
                    List<Guid> added = allCategories
                        .Where(c => CommerceJson.ToGuid(CommerceRecords.Get(c, "Parent")) is Guid parentId && categoryIds.Contains(parentId))
                        .Select(c => CommerceRecords.Id(c) ?? Guid.Empty)
                        .Where(id => id != Guid.Empty && !categoryIds.Contains(id))
                        .ToList();
                    grew = added.Count > 0;
                    categoryIds.UnionWith(added);
                }
            }
            else
            {
                conditions.Add(Eq("Category", categoryId));
            }
        }

        List<Dictionary<string, object?>> products = await Query(CommerceSchema.Products, conditions, null);

        if (categoryIds is not null)
        {
            products = products.Where(p => CommerceJson.ToGuid(CommerceRecords.Get(p, "Category")) is Guid categoryId && categoryIds.Contains(categoryId)).ToList();
        }

        /* specifications are matched in memory: any one of the wanted values is enough */
        foreach (KeyValuePair<string, JsonElement> filter in request.Specifications ?? new Dictionary<string, JsonElement>())
        {
            List<object?> wanted = CommerceJson.ToClr(filter.Value) as List<object?> ?? new List<object?> { CommerceJson.ToClr(filter.Value) };
            HashSet<string> wantedText = wanted.Select(v => v?.ToString() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            products = products.Where(p => SpecificationValues(p, filter.Key).Any(wantedText.Contains)).ToList();
        }

        SelectSettings select = request.SelectSettings ?? new SelectSettings();
        List<Dictionary<string, object?>> sorted = products.ToList();
        if (!string.IsNullOrWhiteSpace(select.OrderDescendingBy))
        {
            sorted = sorted.OrderByDescending(p => CommerceRecords.Get(p, select.OrderDescendingBy), CommerceApp.SortComparer.Instance).ToList();
        }
        else if (!string.IsNullOrWhiteSpace(select.OrderBy))
        {
            sorted = sorted.OrderBy(p => CommerceRecords.Get(p, select.OrderBy), CommerceApp.SortComparer.Instance).ToList();
        }
        else
        {
            /* featured first, then by name */
            sorted = sorted
                .OrderByDescending(p => CommerceJson.ToBool(CommerceRecords.Get(p, "IsFeatured"), false))
                .ThenBy(p => CommerceJson.ToText(CommerceRecords.Get(p, "Name")), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        int total = sorted.Count;
        int pageSize = select.PageSize > 0 ? select.PageSize : Math.Max(total, 1);
        int page = Math.Max(select.Page, 1);
        List<Dictionary<string, object?>> items = sorted.Skip((page - 1) * pageSize).Take(pageSize).ToList();

        if (request.IncludeVariants)
        {
            foreach (Dictionary<string, object?> product in items)
            {
                Guid productId = CommerceRecords.Id(product) ?? Guid.Empty;
                product["Variants"] = CommerceJson.ToBool(CommerceRecords.Get(product, "HasVariants"), false)
                    ? (await Query(CommerceSchema.Variants, new List<DatabaseQuerySearchItem> { Eq("Product", productId) }, null))
                        .OrderBy(v => CommerceJson.ToInt(CommerceRecords.Get(v, "SortOrder"), 0)).ToList()
                    : new List<Dictionary<string, object?>>();
            }
        }

        return SuccessCodesExtensions.GetAPIResult(
            CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).PRODUCTS_LOADED,
            items,
            new Pagination { Page = page, PageSize = pageSize, PageCount = (int)Math.Ceiling((double)total / pageSize), Total = total },
            "");
    });

    /// <summary>
    /// The values a product's specification is recorded as, whatever its type.
    /// </summary>
    private static IEnumerable<string> SpecificationValues(Dictionary<string, object?> product, string code)
    {
        Dictionary<string, object?>? specifications = CommerceRecords.Get(product, "Specifications") as Dictionary<string, object?>;
        if (specifications is null)
        {
            return Array.Empty<string>();
        }
        object? value = specifications.FirstOrDefault(pair => string.Equals(pair.Key, code, StringComparison.OrdinalIgnoreCase)).Value;
        return value switch
        {
            null => Array.Empty<string>(),
            List<object?> list => list.Select(v => v?.ToString() ?? ""),
            bool switchOn => new[] { switchOn ? "true" : "false" },
            _ => new[] { value.ToString() ?? "" }
        };
    }

    /// <summary>
    /// SaveProduct
    /// </summary>
    /// <param name="obj">SaveProductModel</param>
    /// <returns>APIResult with the saved product</returns>
    public Task<APIResult> SaveProduct(object obj) => Run("SaveProduct", async () =>
    {
        SaveProductModel request = CommerceJson.Read<SaveProductModel>(obj) ?? new SaveProductModel();

        Dictionary<string, object?>? existing = null;
        if (request.Id is not null && request.Id != Guid.Empty)
        {
            existing = await FindById(CommerceSchema.Products, request.Id.Value)
                ?? throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).PRODUCT_NOT_FOUND, "");
        }

        List<string> invalidFields = new List<string>();
        Dictionary<string, object?> values = CommerceRecords.Coerce(CommerceSchema.Products, request.Data, invalidFields);

        List<Dictionary<string, object?>>? variants = null;
        if (request.Variants is not null)
        {
            variants = new List<Dictionary<string, object?>>();
            foreach (Dictionary<string, JsonElement> variantData in request.Variants)
            {
                Dictionary<string, object?> variant = CommerceRecords.Coerce(CommerceSchema.Variants, variantData, invalidFields);
                if (variantData.TryGetValue("Id", out JsonElement variantIdData) && CommerceJson.ToGuid(CommerceJson.ToClr(variantIdData)) is Guid variantId)
                {
                    variant["Id"] = variantId;
                }
                variants.Add(variant);
            }
        }

        if (invalidFields.Count > 0)
        {
            throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).DATA_NOT_VALID, string.Join(",", invalidFields.Distinct()));
        }

        StoreSettings settings = await ReadSettings();
        if (existing is null)
        {
            values.TryAdd("Status", "Draft");
            values.TryAdd("ProductType", settings.DefaultProductType);
            values.TryAdd("Unit", settings.DefaultUnit);
            values.TryAdd("IsTaxable", true);
            values.TryAdd("TrackInventory", settings.Has("Inventory"));
            values.TryAdd("Stock", 0);
            values.TryAdd("MinOrderQty", 1);
            values["Rating"] = 0.0m;
            values["ReviewCount"] = 0;
            values["SoldCount"] = 0;
        }
        else
        {
            values.Remove("Rating");
            values.Remove("ReviewCount");
            values.Remove("SoldCount");
        }

        await PrepareRecord(CommerceSchema.Products, values, existing);

        string? status = CommerceJson.ToText(CommerceRecords.Get(values, "Status"));
        if (status is not null && !ProductStatus.All.Contains(status))
        {
            throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).DATA_NOT_VALID, "Status");
        }
        foreach (string moneyField in new[] { "Price", "CompareAtPrice", "CostPrice" })
        {
            if (values.TryGetValue(moneyField, out object? money) && money is decimal moneyValue && moneyValue < 0)
            {
                throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).DATA_NOT_VALID, moneyField);
            }
        }

        Guid productId = await WriteProduct(existing, values, variants, variants is not null);

        return SuccessCodesExtensions.GetAPIResult(CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).PRODUCT_SAVED, await LoadProduct(productId), null, "");
    });
#endif

    /// <summary>
    /// DeleteProducts
    /// </summary>
    /// <param name="obj">IdsModel</param>
    /// <returns>APIResult with the deleted ids</returns>
    public Task<APIResult> DeleteProducts(object obj) => Run("DeleteProducts", async () =>
    {
        IdsModel request = CommerceJson.Read<IdsModel>(obj) ?? new IdsModel();
        List<Guid> ids = (request.Ids ?? new List<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).DATA_NOT_VALID, "Ids");
        }

        foreach (Guid productId in ids)
        {
            List<Dictionary<string, object?>> variants = await Query(CommerceSchema.Variants, new List<DatabaseQuerySearchItem> { Eq("Product", productId) }, null);
            await Delete(CommerceSchema.Variants, variants.Select(v => CommerceRecords.Id(v) ?? Guid.Empty));

            List<Dictionary<string, object?>> reviews = await Query(CommerceSchema.Reviews, new List<DatabaseQuerySearchItem> { Eq("Product", productId) }, null);
            await Delete(CommerceSchema.Reviews, reviews.Select(r => CommerceRecords.Id(r) ?? Guid.Empty));
        }

        await Delete(CommerceSchema.Products, ids);
        return SuccessCodesExtensions.GetAPIResult(CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).PRODUCTS_DELETED, ids, null, "");
    });

    /// <summary>
    /// DuplicateProduct
    /// </summary>
    /// <param name="obj">IdModel</param>
    /// <returns>APIResult with the duplicate as a draft, variants included</returns>
    public Task<APIResult> DuplicateProduct(object obj) => Run("DuplicateProduct", async () =>
    {
        IdModel request = CommerceJson.Read<IdModel>(obj) ?? new IdModel();

        Dictionary<string, object?> existing = await FindById(CommerceSchema.Products, request.Id)
            ?? throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).PRODUCT_NOT_FOUND, "");

        Dictionary<string, object?> copy = ToWritable(CommerceSchema.Products, existing);
        string copyName = $"{CommerceJson.ToText(CommerceRecords.Get(existing, "Name"))} (Copy)";
        copy["Name"] = copyName;
        copy["Slug"] = await UniqueSlug(CommerceSchema.Products, CommerceRecords.Slugify(copyName));
        copy["Status"] = "Draft";

        copy["Sku"] = null;
        copy["Meta"] = null;
        /* the copy has not been bought or reviewed yet */
        copy["Rating"] = 0.0m;
        copy["ReviewCount"] = 0;
        copy["SoldCount"] = 0;

        List<Dictionary<string, object?>> variants = (await Query(CommerceSchema.Variants, new List<DatabaseQuerySearchItem> { Eq("Product", request.Id) }, null))
            .Select(v =>
            {
                Dictionary<string, object?> variant = ToWritable(CommerceSchema.Variants, v);
                variant["Sku"] = null;
                variant["Meta"] = null;
                return variant;
            })
            .ToList();

        Guid productId = await WriteProduct(null, copy, variants, true);
        return SuccessCodesExtensions.GetAPIResult(CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).PRODUCT_SAVED, await LoadProduct(productId), null, "");
    });
}
