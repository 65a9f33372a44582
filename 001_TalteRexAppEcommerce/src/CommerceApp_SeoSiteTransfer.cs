/*
 * Builds search-engine meta for storefront category and product pages, serves the sitemap and
 * robots text as raw content, and moves the whole store in and out as a portable backup. Every
 * public action runs inside Run, and errors are raised through Fail with store error codes. Import
 * first checks the whole backup. It then wipes the store if asked, inserts rows in schema order
 * while mapping old IDs to new ones, and patches deferred references last. Reset and
 * replace-import share ClearAllCommerceData, which deletes in reverse schema order.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Models;
using TalteRex.App.Ecommerce.Services;
using Microsoft.AspNetCore.Mvc;

namespace TalteRex.App.Ecommerce;

/// <summary>
/// Server-rendered SEO (product pages, HTML meta blocks, sitemap and robots.txt) plus the portable store backup
/// (export &amp; import). Each action runs through the <see cref="Run" /> wrapper.
/// </summary>
public partial class CommerceApp
{
    public Task<APIResult> GetStorefrontSeo(object? obj) => Run(nameof(GetStorefrontSeo), async () =>
    {
        // RequireSelling runs before anything else, so the request body is never read until that
        // check passes.
        StoreSettings settings = await RequireSelling();
        StorefrontSeoModel request = CommerceJson.Read<StorefrontSeoModel>(obj) ?? new StorefrontSeoModel();
        // An empty or missing slug is reported as RECORD_NOT_FOUND, not as a validation error.
        string slug = CommerceJson.ToText(request.Slug) ?? throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).RECORD_NOT_FOUND, nameof(request.Slug));
        // Kind is compared case-insensitively, so "Category" and "CATEGORY" both take this branch.
        // Any other value, or none, falls through to the product path.
        if (string.Equals(CommerceJson.ToText(request.Kind), "category", StringComparison.OrdinalIgnoreCase))
        {
            // The category is looked up in the storefront category list, but its SEO fields come
            // from the stored Categories row, which may be null; then the category's own values
            // are used.
            var categories = await StorefrontCategories(settings);
            var category = FindCategoryIn(categories, slug) ?? throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).RECORD_NOT_FOUND, "Category");
            var categoryRow = await FindById(CommerceSchema.Categories, (Guid)category["Id"]!);
            string name = category["Name"]?.ToString() ?? "";
            // The title is the row's SeoTitle, or else the category name, and the template is
            // applied in both cases. For example, with no SeoTitle and the name "Shoes", the
            // template is applied to "Shoes".
            string title = ApplyTitleTemplate(settings, CommerceJson.ToText(categoryRow == null ? null : CommerceRecords.Get(categoryRow, "SeoTitle")) ?? name);
            // The description tries four sources in order: the row's SeoDescription, the category
            // description, the store's default description, and finally "{name} at {StoreName}".
            // The result is never null.
            string description = CommerceJson.ToText(categoryRow == null ? null : CommerceRecords.Get(categoryRow, "SeoDescription")) ?? CommerceJson.ToText(category["Description"]) ?? settings.SeoDefaultDescription ?? $"{name} at {settings.StoreName}";
            string canonical = PageUrl(settings, settings.SeoCategoryPath, category["Slug"]?.ToString() ?? slug);
            string? ogImage = category["Image"]?.ToString() ?? MediaAbsolute(settings.SeoDefaultImage);
            // A noindex robots tag is added only when indexing is turned off. The og:image tag is
            // left out when neither the category image nor the default image gives a value.
            string html = $"<title>{EscapeText(title)}</title><meta name=\"description\" content=\"{EscapeText(description)}\"/><link rel=\"canonical\" href=\"{EscapeText(canonical)}\"/>{(settings.SeoAllowIndexing ? "" : "<meta name=\"robots\" content=\"noindex\"/>")}" + "<meta property=\"og:type\" content=\"website\"/><meta property=\"og:title\" content=\"" + EscapeText(title) + "\"/>" + $"<meta property=\"og:description\" content=\"{EscapeText(description)}\"/><meta property=\"og:url\" content=\"{EscapeText(canonical)}\"/>" + (ogImage == null ? "" : "<meta property=\"og:image\" content=\"" + EscapeText(ogImage) + "\"/>");
            return CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).RECORD_LOADED.GetAPIResult(new Dictionary<string, object?> { ["Title"] = title, ["Description"] = description, ["Canonical"] = canonical, ["Html"] = html });
        }
        APIResult result = await GetProductSeo(new GetProductSeoModel { Slug = slug });
        // Failed product lookups, and results whose data is not a dictionary, are passed back
        // unchanged.
        if (!result.Success || result.Data is not Dictionary<string, object?> w) return result;
        // A legacy alias (renamed product slug) answers with RedirectTo.
        if (w.GetValueOrDefault("RedirectTo") is Dictionary<string, object?> alias)
        {
            string? newSlug = CommerceJson.ToText(alias.GetValueOrDefault("Slug"));
            // The redirect target is found by its slug. Only the first matching product is used.
            Dictionary<string, object?>? target = newSlug == null ? null : (await Query(CommerceSchema.Products, new List<global::TalteRex.Abstractions.Providers.Database.DatabaseQuerySearchItem> { Eq("Slug", newSlug) })).FirstOrDefault();
            if (target == null || CommerceJson.ToText(CommerceRecords.Get(target, "Status")) != "Active") throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).PRODUCT_NOT_FOUND);
            // The original result, which still carries RedirectTo, is returned once the target is
            // known to exist and to be Active.
            return result;
        }
        Guid? productId = CommerceJson.ToGuid(w.GetValueOrDefault("ProductId"));
        Dictionary<string, object?>? product = productId.HasValue ? await FindById(CommerceSchema.Products, productId.Value) : null;
        // A product with no ProductId, a missing row, or any status other than "Active" gives
        // PRODUCT_NOT_FOUND, even though GetProductSeo succeeded.
        if (product == null || CommerceJson.ToText(CommerceRecords.Get(product, "Status")) != "Active") throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).PRODUCT_NOT_FOUND);
        // Only the four SEO fields are passed on. Any other keys in the product result are
        // dropped.
        return CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).PRODUCT_LOADED.GetAPIResult(new Dictionary<string, object?>
        {
            ["Title"] = w.GetValueOrDefault("Title"), ["Description"] = w.GetValueOrDefault("Description"),
            ["Canonical"] = w.GetValueOrDefault("Canonical"), ["Html"] = w.GetValueOrDefault("Html")
        });
    });

    // These return the file content directly (framework content result) so SSR / a crawler can call them as-is.
    public Task<APIResult> ServeSitemap(object? obj) => ServeSeoFile(nameof(ServeSitemap), "Xml", "application/xml; charset=utf-8");

    public Task<APIResult> ServeRobots(object? obj) => ServeSeoFile(nameof(ServeRobots), "RobotsTxt", "text/plain; charset=utf-8");

    /// <summary>
    /// Both files are read from one GetSitemap call. The value named by field becomes the body, or
    /// an empty string if it is missing. A failed call still returns a content result, with an
    /// empty body and status 503.
    /// </summary>
    private Task<APIResult> ServeSeoFile(string name, string field, string contentType) => Run(name, async () =>
    {
        APIResult result = await GetSitemap(new EmptyModel());
        string content = result.Success && result.Data is Dictionary<string, object?> w
            ? w.GetValueOrDefault(field)?.ToString() ?? "" : "";
        return new APIResult { Success = result.Success, Message = result.Message, Data = new ContentResult { Content = content, ContentType = contentType, StatusCode = result.Success ? 200 : 503 } };
    });

    /// <summary>
    /// Each schema entity is queried in full and stored under its key. BackupFormat and Version 1
    /// here must match the checks in ImportStore, or a fresh export will not import.
    /// </summary>
    public Task<APIResult> ExportStore(object? obj) => Run(nameof(ExportStore), async () =>
    {
        Dictionary<string, List<Dictionary<string, object?>>> entities = new(StringComparer.OrdinalIgnoreCase);
        foreach (CommerceEntity entity in CommerceSchema.All) entities[entity.Key] = await Query(entity);
        return CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).STORE_EXPORTED.GetAPIResult(new Dictionary<string, object?> { ["Format"] = BackupFormat, ["Version"] = 1, ["ExportedAt"] = DateTime.UtcNow, ["Entities"] = entities });
    });

    public Task<APIResult> ImportStore(object? obj) => Run(nameof(ImportStore), async () =>
    {
        ImportStoreModel request = CommerceJson.Read<ImportStoreModel>(obj) ?? new ImportStoreModel();
        if (!request.Backup.HasValue || request.Backup.Value.ValueKind != System.Text.Json.JsonValueKind.Object) throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).BACKUP_INVALID, nameof(request.Backup));
        CommerceBackup? backup;
        try { backup = System.Text.Json.JsonSerializer.Deserialize<CommerceBackup>(request.Backup.Value, CommerceJson.Options); }
        catch (System.Text.Json.JsonException) { throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).BACKUP_INVALID, "JSON"); }
        if (backup == null || !string.Equals(backup.Format, BackupFormat, StringComparison.Ordinal) || backup.Version != 1 || backup.Entities == null) throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).BACKUP_INVALID, "FormatOrVersion");
        // Any entity name the schema does not know rejects the whole backup, and the name is given
        // as the detail.
        foreach (string name in backup.Entities.Keys) if (CommerceSchema.Find(name) == null) throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).BACKUP_INVALID, name);
        // Replacing data needs every schema entity to be present, even if its list is empty. A
        // merge import may leave entities out.
        if (request.ReplaceExistingData && CommerceSchema.All.Any(sc => !backup.Entities.ContainsKey(sc.Key))) throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).BACKUP_INVALID, "IncompleteBackup");
        // Validate the WHOLE backup before touching any data.
        ValidateBackup(backup);
        // Replace wipes before insert. Dependent FKs resolve through old-id maps; mutually
        // referenced FKs are deferred until all rows exist.
        if (request.ReplaceExistingData)
        {
            await ClearAllCommerceData();
        }

        // Each entity gets its own map from old ID to new ID. References in later rows are
        // resolved through these maps.
        Dictionary<string, Dictionary<Guid, Guid>> ids = CommerceSchema.All.ToDictionary(e => e.Key, _ => new Dictionary<Guid, Guid>(), StringComparer.OrdinalIgnoreCase);
        List<(CommerceEntity Entity, Guid Id, string Field, string TargetEntity, Guid OldTargetId)> deferred = new();
        Dictionary<string, int> imported = new(StringComparer.OrdinalIgnoreCase);
        // Rows are inserted in schema order, so a reference can only be remapped at once if its
        // target entity comes earlier. Other references go to deferred.
        foreach (CommerceEntity entity in CommerceSchema.All)
        {
            if (!backup.Entities.TryGetValue(entity.Key, out List<Dictionary<string, System.Text.Json.JsonElement>>? rows)) continue;
            foreach (Dictionary<string, System.Text.Json.JsonElement> item in rows)
            {
                // A row without a readable Id is still inserted, but it is never added to the ID
                // map, so nothing can point to it.
                Guid? oldId = item.TryGetValue("Id", out var idJson) ? CommerceJson.ToGuid(CommerceJson.ToClr(idJson)) : null;
                List<string> errors = new();
                Dictionary<string, object?> columns = CommerceRecords.Coerce(entity, item, errors);
                // Coercion errors stop the import with BACKUP_INVALID. The detail is the entity
                // key followed by the bad fields, joined by commas.
                if (errors.Count > 0) throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).BACKUP_INVALID, entity.Key + "." + string.Join(',', errors));
                RemapImportedReferences(entity, columns, ids, deferred);
                Guid newId = await Insert(entity, columns);
                // If two rows share the same old ID, the later insert overwrites the mapping.
                if (oldId.HasValue) ids[entity.Key][oldId.Value] = newId;
                imported[entity.Key] = imported.GetValueOrDefault(entity.Key) + 1;
                // Deferred entries for this entity that still hold Guid.Empty are given this row's
                // new ID. Each later row only fills entries that are still empty.
                for (int n = 0; n < deferred.Count; n++) if (deferred[n].Entity == entity && deferred[n].Id == Guid.Empty) deferred[n] = (deferred[n].Entity, newId, deferred[n].Field, deferred[n].TargetEntity, deferred[n].OldTargetId);
            }
        }
        foreach ((CommerceEntity entity, Guid id, string field, string targetEntity, Guid oldTargetId) in deferred)
        {
            // A deferred reference is written only if its row got an ID and the old target was
            // imported. Otherwise the field keeps whatever value was inserted.
            if (id != Guid.Empty && ids[targetEntity].TryGetValue(oldTargetId, out Guid target)) await Update(entity, id, new Dictionary<string, object?> { [field] = target });
        }
        await SyncSchemas();
        // Imported counts only the entities that had rows. Settings are read again after the
        // import so the caller sees the restored values.
        return CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).STORE_IMPORTED.GetAPIResult(new Dictionary<string, object?> { ["Imported"] = imported, ["Settings"] = await ReadSettings() });
    });

    /// <summary>Removes every commerce row. Requires Confirm = true.</summary>
    public Task<APIResult> ResetStore(object? obj) => Run(nameof(ResetStore), async () =>
    {
        // A missing body, or Confirm being false, is rejected before anything is deleted.
        if (!(CommerceJson.Read<ResetStoreModel>(obj) ?? new ResetStoreModel()).Confirm) throw Fail(CommerceAppErrorCodeExtension.CommerceApp(ErrorCodes.Get()).DATA_NOT_VALID, nameof(ResetStoreModel.Confirm));
        return CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).STORE_RESET.GetAPIResult(new Dictionary<string, object?> { ["Deleted"] = await ClearAllCommerceData() });
    });

    /// <summary>
    /// Wipes every commerce row, walking the schema in reverse order and repeating each entity
    /// until the read comes back empty, then clears the storefront cache.
    /// </summary>
    private async Task<Dictionary<string, int>> ClearAllCommerceData()
    {
        Dictionary<string, int> deleted = new(StringComparer.OrdinalIgnoreCase);
        // Entities are deleted in reverse schema order, the opposite of the order import uses to
        // insert them.
        foreach (CommerceEntity entity in CommerceSchema.All.Reverse())
        {
            // Each entity is read again after every delete until no usable IDs come back. If two
            // passes delete 3 and then 2 rows, the entity's count is 5.
            while (true)
            {
                // Rows whose ID is not a Guid, or is Guid.Empty, are left out. If only such rows
                // remain, the loop stops and leaves them in place.
                List<Guid> ids = (await Query(entity)).Select(CommerceRecords.Id).OfType<Guid>().Where(id => id != Guid.Empty).ToList();
                if (ids.Count == 0) break;
                await Delete(entity, ids);
                deleted[entity.Key] = deleted.GetValueOrDefault(entity.Key) + ids.Count;
            }
        }
        // The storefront cache is cleared even if nothing was deleted, so cached pages from before
        // the wipe are not served.
        ClearStorefrontCache();
        return deleted;
    }
}
