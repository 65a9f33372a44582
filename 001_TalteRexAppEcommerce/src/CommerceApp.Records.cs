/*
 * Admin access to the store's records. The generic record actions address any entity of
 * CommerceSchema by its key, convert request values by the entity's column types and check
 * required and unique columns before writing. Products have their own read (with variants and
 * age-group links), write (with variants) and stock adjustment.
 */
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
    /// <summary>
    /// Lists an entity's records. Filters name a column (or Id), a condition of the database
    /// provider (Equal when omitted) and a value; paging and ordering follow SelectSettings.
    /// </summary>
    public Task<APIResult> GetRecords(object obj) => Run(nameof(GetRecords), async () =>
    {
        // A missing or unreadable request becomes an empty model, and RequireEntity then decides
        // whether the entity key is usable.
        ListRecordsModel request = CommerceJson.Read<ListRecordsModel>(obj) ?? new ListRecordsModel();
        CommerceEntity entity = RequireEntity(request.Entity);

        List<DatabaseQuerySearchItem> conditions = [];
        foreach (RecordFilter filter in request.Filters ?? [])
        {
            // The filter's column type drives the value conversion below. "Id" in any case is read
            // as a unique identifier. Any other name takes the type of the first field matching
            // case-insensitively, and an unknown name fails with DATA_NOT_VALID naming the filter.
            AttributeDataType type = filter.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)
                ? AttributeDataType.UniqueIdentifier
                : entity.Fields.FirstOrDefault(f => f.Name.Equals(filter.Name, StringComparison.OrdinalIgnoreCase))?.Type
                    ?? throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, filter.Name);
            // Equal applies when the filter gives no condition. A given name is parsed
            // case-insensitively against AttributeCondition, and an unparsable one is rejected
            // with that name.
            AttributeCondition condition = AttributeCondition.Equal;
            if (CommerceJson.ToText(filter.Condition) is { } name && !Enum.TryParse(name, true, out condition))
            {
                throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, name);
            }
            // A value that fails conversion to the column type, or converts to null, rejects the
            // whole request, so a filter can never select rows by a missing value.
            if (!CommerceRecords.TryConvert(type, filter.Value ?? default, out object? value) || value is null)
            {
                throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, filter.Name);
            }
            // The name returned by entity.Field is sent, not the request's spelling; when Field
            // returns null the condition targets the Id column. Every condition is sent
            // case-sensitive.
            conditions.Add(new DatabaseQuerySearchItem { Name = entity.Field(filter.Name)?.Name ?? "Id", Value = value, Condition = condition, CaseSensitive = true });
        }

        // The whole filtered result is loaded; ordering and paging below happen in memory.
        List<Dictionary<string, object?>> rows = await Query(entity, conditions);
        SelectSettings select = request.SelectSettings ?? new SelectSettings();
        // OrderDescendingBy wins when both orderings are given. Both sort by the raw record values
        // through SortComparer.
        if (!string.IsNullOrWhiteSpace(select.OrderDescendingBy))
        {
            rows = rows.OrderByDescending(r => CommerceRecords.Get(r, select.OrderDescendingBy), SortComparer.Instance).ToList();
        }
        else if (!string.IsNullOrWhiteSpace(select.OrderBy))
        {
            rows = rows.OrderBy(r => CommerceRecords.Get(r, select.OrderBy), SortComparer.Instance).ToList();
        }

        int total = rows.Count;
        // Worked paging: 45 rows with PageSize 20 and Page 3 skip 40 and return 5, with PageCount
        // 3. PageSize 0 puts all 45 on one page. An empty result uses page size 1 and PageCount 0.
        // Page 0 or below is read as page 1, and a page past the end returns an empty list.
        int pageSize = select.PageSize > 0 ? select.PageSize : Math.Max(total, 1);
        int page = Math.Max(select.Page, 1);
        return App.RECORDS_LOADED.GetAPIResult(rows.Skip((page - 1) * pageSize).Take(pageSize).ToList(), new
        {
            Pagination = new Pagination { Page = page, PageSize = pageSize, PageCount = (int)Math.Ceiling(total / (double)pageSize), Total = total },
        });
    });

    public Task<APIResult> GetRecord(object obj) => Run(nameof(GetRecord), async () =>
    {
        GetRecordModel request = CommerceJson.Read<GetRecordModel>(obj) ?? new GetRecordModel();
        CommerceEntity entity = RequireEntity(request.Entity);
        // An absent or unknown id gives RECORD_NOT_FOUND carrying the entity key.
        return App.RECORD_LOADED.GetAPIResult(await FindById(entity, request.Id)
            ?? throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, entity.Key));
    });

    /// <summary>Creates a record (no Id) or changes the given columns of an existing one.</summary>
    public Task<APIResult> SaveRecord(object obj) => Run(nameof(SaveRecord), async () =>
    {
        SaveRecordModel request = CommerceJson.Read<SaveRecordModel>(obj) ?? new SaveRecordModel();
        CommerceEntity entity = RequireEntity(request.Entity);
        Dictionary<string, object?>? existing = null;
        // No Id, or Guid.Empty, creates a record; any other Id must already exist or the save
        // fails before any value is checked.
        if (request.Id is Guid id && id != Guid.Empty)
        {
            existing = await FindById(entity, id) ?? throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, entity.Key);
        }

        List<string> invalid = [];
        // Coerce collects the name of every value that does not fit its column, so all bad columns
        // are reported together, comma-joined.
        Dictionary<string, object?> values = CommerceRecords.Coerce(entity, request.Data, invalid);
        if (invalid.Count > 0)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, string.Join(",", invalid));
        }
        // Must run before the write: it may set or rewrite Slug in values and throws on missing
        // required or duplicate unique columns.
        await PrepareRecord(entity, values, existing);

        Guid savedId;
        if (existing is null)
        {
            savedId = await Insert(entity, values);
        }
        else
        {
            // existing came from FindById, so its Id is taken as present. Only the columns in
            // values are passed to Update.
            savedId = CommerceRecords.Id(existing)!.Value;
            await Update(entity, savedId, values);
        }
        // The saved row is read back, so the response shows stored values rather than the
        // request's.
        return App.RECORD_SAVED.GetAPIResult(await FindById(entity, savedId));
    });

    public Task<APIResult> DeleteRecords(object obj) => Run(nameof(DeleteRecords), async () =>
    {
        DeleteRecordsModel request = CommerceJson.Read<DeleteRecordsModel>(obj) ?? new DeleteRecordsModel();
        CommerceEntity entity = RequireEntity(request.Entity);
        // Empty ids and duplicates are dropped first, and a request left with none fails instead
        // of issuing an empty delete.
        List<Guid> ids = (request.Ids ?? []).Where(i => i != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, nameof(request.Ids));
        }
        await Delete(entity, ids);
        // Echoes the cleaned id list, not a count of rows actually removed.
        return App.RECORDS_DELETED.GetAPIResult(ids);
    });

    public Task<APIResult> GetProduct(object obj) => Run(nameof(GetProduct), async () =>
    {
        IdModel request = CommerceJson.Read<IdModel>(obj) ?? new IdModel();
        return App.PRODUCT_LOADED.GetAPIResult(await LoadProduct(request.Id));
    });

    /// <summary>
    /// Changes the stock of a product, or of one of its variants, by Delta or to SetTo (SetTo wins).
    /// Stock never goes below zero.
    /// </summary>
    public Task<APIResult> AdjustStock(object obj) => Run(nameof(AdjustStock), async () =>
    {
        AdjustStockModel request = CommerceJson.Read<AdjustStockModel>(obj) ?? new AdjustStockModel();
        // The product is loaded even for a variant change: it proves the product exists and
        // supplies the Name used in the variant error.
        Dictionary<string, object?> product = await FindById(CommerceSchema.Products, request.ProductId)
            ?? throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND);
        CommerceEntity entity = CommerceSchema.Products;
        Dictionary<string, object?> target = product;
        if (request.VariantId is Guid variantId)
        {
            entity = CommerceSchema.Variants;
            // A variant belonging to another product fails with VARIANT_NOT_FOUND, just like a
            // missing one.
            target = await FindById(CommerceSchema.Variants, variantId) is { } variant && CommerceJson.ToGuid(CommerceRecords.Get(variant, "Product")) == request.ProductId
                ? variant
                : throw Fail(ErrorCodes.Get().CommerceApp().VARIANT_NOT_FOUND, CommerceJson.ToText(CommerceRecords.Get(product, "Name")) ?? "");
        }
        // Checked only after the lookups, so a bad product or variant is reported before a missing
        // amount.
        if (request.SetTo is null && request.Delta is null)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, nameof(request.Delta));
        }

        int previous = CommerceJson.ToInt(CommerceRecords.Get(target, "Stock"));
        // Worked example with stored stock 5: Delta -3 gives 2, Delta -7 gives -2 and is rejected,
        // and SetTo 10 gives 10 whatever Delta holds.
        int stock = request.SetTo ?? previous + request.Delta!.Value;
        if (stock < 0)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, "Stock");
        }
        // Only the Stock column is written, on the product or the variant chosen above.
        await Update(entity, CommerceRecords.Id(target)!.Value, new Dictionary<string, object?> { ["Stock"] = stock });
        return App.STOCK_ADJUSTED.GetAPIResult(new Dictionary<string, object?>
        {
            ["ProductId"] = request.ProductId,
            ["VariantId"] = request.VariantId,
            ["Previous"] = previous,
            ["Stock"] = stock,
        });
    });

    // ------------------------------------------------------------------ helpers

    private static CommerceEntity RequireEntity(string? key) =>
        CommerceSchema.Find(key ?? "") ?? throw Fail(ErrorCodes.Get().CommerceApp().ENTITY_NOT_SUPPORTED, key ?? "");

    /// <summary>A product with its variants (by SortOrder) and the ids of its age groups.</summary>
    private async Task<Dictionary<string, object?>> LoadProduct(Guid id)
    {
        Dictionary<string, object?> product = await FindById(CommerceSchema.Products, id)
            ?? throw Fail(ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND);
        // Variants are ordered by SortOrder, which WriteProduct fills from list position when none
        // is given.
        product["Variants"] = (await Query(CommerceSchema.Variants, [Eq("Product", id)]))
            .OrderBy(v => CommerceJson.ToInt(CommerceRecords.Get(v, "SortOrder"))).ToList();
        // Link rows are reduced to their AgeGroup ids; a link whose AgeGroup is not a Guid is
        // dropped by OfType.
        product["AgeGroupIds"] = (await Query(CommerceSchema.ProductAgeGroups, [Eq("Product", id)]))
            .Select(l => CommerceJson.ToGuid(CommerceRecords.Get(l, "AgeGroup"))).OfType<Guid>().ToList();
        return product;
    }

    /// <summary>
    /// Readies values for a write: a slug-bearing entity gets a unique slug (from the name or title
    /// when none is given), required columns must hold a value and unique columns must not repeat
    /// another row's.
    /// </summary>
    private async Task PrepareRecord(CommerceEntity entity, Dictionary<string, object?> values, Dictionary<string, object?>? existing)
    {
        // The id lets the uniqueness checks skip the row being updated; on create it is null, so
        // every matching row counts as a clash.
        Guid? id = existing is null ? null : CommerceRecords.Id(existing);
        // A slug is built on every create, but on an update only when Slug is among the given
        // values. The source falls back from Slug to Name to Title to an empty string.
        if (entity.Field("Slug") is not null && (existing is null || values.ContainsKey("Slug")))
        {
            string source = CommerceJson.ToText(CommerceRecords.Get(values, "Slug"))
                ?? CommerceJson.ToText(CommerceRecords.Get(values, "Name"))
                ?? CommerceJson.ToText(CommerceRecords.Get(values, "Title")) ?? "";
            values["Slug"] = await UniqueSlug(entity, CommerceRecords.Slugify(source), id);
        }

        foreach (CommerceField field in entity.Fields)
        {
            bool given = values.TryGetValue(field.Name, out object? value);
            // A create needs every required column; an update checks only the columns it sends. An
            // update that omits Name passes, while one that sends Name as null fails.
            if (field.Required && (existing is null || given) && CommerceJson.ToText(value) is null)
            {
                throw Fail(ErrorCodes.Get().CommerceApp().REQUIRED_FIELD_MISSING, field.Name);
            }
            // Slug is skipped because UniqueSlug has already made it unique. Each given unique
            // column costs one query.
            if (field.Unique && field.Name != "Slug" && given && value is not null
                && (await Query(entity, [Eq(field.Name, value)])).Any(r => CommerceRecords.Id(r) != id))
            {
                throw Fail(ErrorCodes.Get().CommerceApp().ALREADY_EXISTS, field.Name);
            }
        }
    }

    /// <summary>The slug, or the slug with -2, -3 ... appended, that no other row of the entity uses.</summary>
    private async Task<string> UniqueSlug(CommerceEntity entity, string slug, Guid? exceptId = null)
    {
        // An empty slug becomes "item". Worked example: with "red-shoe" and "red-shoe-2" both used
        // by other rows, the loop returns "red-shoe-3".
        string root = slug.Length > 0 ? slug : "item";
        for (int n = 1; ; n++)
        {
            string candidate = n == 1 ? root : $"{root}-{n}";
            // Rows with exceptId are ignored, so an updated record keeps its own slug. The loop
            // stops only at the first free candidate, issuing one query per attempt.
            if (!(await Query(entity, [Eq("Slug", candidate)])).Any(r => CommerceRecords.Id(r) != exceptId))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Writes a product and, when <paramref name="replaceVariants"/> is set, makes its variants
    /// exactly <paramref name="variants"/>: rows with a known Id are updated, the rest inserted, and
    /// stored variants left out are deleted.
    /// </summary>
    private async Task<Guid> WriteProduct(Dictionary<string, object?>? existing, Dictionary<string, object?> values,
        List<Dictionary<string, object?>>? variants, bool replaceVariants)
    {
        if (replaceVariants && variants is not null)
        {
            // HasVariants follows the new list before the product row is written, so an empty list
            // marks the product as having none.
            values["HasVariants"] = variants.Count > 0;
        }

        Guid id;
        if (existing is null)
        {
            id = await Insert(CommerceSchema.Products, values);
        }
        else
        {
            id = CommerceRecords.Id(existing)!.Value;
            // An update with no product columns skips the write, but the variants are still
            // replaced below.
            if (values.Count > 0)
            {
                await Update(CommerceSchema.Products, id, values);
            }
        }

        if (replaceVariants && variants is not null)
        {
            List<Dictionary<string, object?>> stored = await Query(CommerceSchema.Variants, [Eq("Product", id)]);
            HashSet<Guid> kept = variants.Select(v => CommerceJson.ToGuid(CommerceRecords.Get(v, "Id"))).OfType<Guid>().ToHashSet();
            // Stored variants whose ids are absent from the incoming list are deleted before any
            // insert or update.
            await Delete(CommerceSchema.Variants, stored.Select(CommerceRecords.Id).OfType<Guid>().Where(v => !kept.Contains(v)));
            for (int i = 0; i < variants.Count; i++)
            {
                // Each variant is copied and forced onto this product; SortOrder defaults to its
                // list position unless the variant sets one.
                Dictionary<string, object?> variant = new(variants[i]) { ["Product"] = id };
                variant.TryAdd("SortOrder", i);
                // Only stored variants of this product can match. An incoming Id found there is
                // updated; any other Id, including one from another product, is inserted as a new
                // row.
                Dictionary<string, object?>? current = stored.FirstOrDefault(s => CommerceRecords.Id(s) is Guid sid && sid == CommerceJson.ToGuid(CommerceRecords.Get(variant, "Id")));
                // The Id is removed so it is not written as a column; current has already decided
                // between insert and update.
                variant.Remove("Id");
                // Passing current makes an updated variant check only the columns it sends and
                // keep its own unique values.
                await PrepareRecord(CommerceSchema.Variants, variant, current);
                if (current is null)
                {
                    await Insert(CommerceSchema.Variants, variant);
                }
                else
                {
                    await Update(CommerceSchema.Variants, CommerceRecords.Id(current)!.Value, variant);
                }
            }
        }
        return id;
    }
}
