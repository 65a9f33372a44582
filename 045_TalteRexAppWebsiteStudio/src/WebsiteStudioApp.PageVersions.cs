/*
 * Manages page history as rows in a versions collection next to the pages collection, where each
 * version holds a copy of the page's versioned columns and at most one per page is meant to be
 * flagged IsLive. The public handlers read a JSON request, look up rows through PageRow,
 * VersionRow and VersionsOf, and wrap every outcome in an APIResult, turning exceptions into error
 * results. Restoring, discarding and publishing copy versioned columns between a page row and a
 * version row, skipping null values. The private hooks keep the live version in step around page
 * writes, and WithLiveVersions serves published pages with their live content. PublishPageVersion
 * adds a new live version and trims old ones.
 */
using TalteRex.App.Website.Studio.Extensions;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.Website.Studio;

public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
{
    /// <summary>
    /// Lists a page's versions and reports whether the page is published and whether its row has
    /// drifted from the live version.
    /// </summary>
    public async Task<APIResult> GetPageVersions(object obj)
    {
        try
        {
            var json = ReadRequest<JObject>(obj)!;
            var pageId = json.Value<string>("PageId") ?? "";
            // A non-GUID id gets the same page-not-found result as a missing page, so callers
            // never see a separate invalid-id error.
            if (!Guid.TryParse(pageId, out _))
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();

            var page = await PageRow(pageId);
            if (page == null)
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();

            var versions = await VersionsOf(pageId);
            var live = versions.FirstOrDefault(v => IsTrue(v.GetValueOrDefault("IsLive")));
            // A page counts as published unless its IsDraft flag reads true, so a missing flag
            // means published.
            var published = !IsTrue(page.GetValueOrDefault("IsDraft"));
            // HasUnpublishedChanges is true only for a published page with a live version whose
            // versioned columns differ; for example, a published page whose Title was edited after
            // publishing reports true, while a draft always reports false.
            return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Published"] = published,
                ["HasUnpublishedChanges"] = published && live != null && !SameVersion(page, live),
                ["Versions"] = versions.Select(v => new Dictionary<string, object?>
                {
                    ["Id"] = v.GetValueOrDefault("Id"),
                    ["PublishedOn"] = v.GetValueOrDefault("PublishedOn"),
                    ["Note"] = v.GetValueOrDefault("Note"),
                    ["Name"] = v.GetValueOrDefault("Name"),
                    ["IsLive"] = IsTrue(v.GetValueOrDefault("IsLive")),
                    ["CreatedBy"] = v.GetValueOrDefault("CreatedBy"),
                }).ToList(),
            });
        }
        catch (TalteRexException ex) { return ex.GetAPIResult(); }
        catch (Exception ex) { return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message); }
    }

    /// <summary>
    /// Returns one whole version row; a malformed id makes VersionRow return null, which gives
    /// page-not-found.
    /// </summary>
    public async Task<APIResult> GetPageVersion(object obj)
    {
        try
        {
            var json = ReadRequest<JObject>(obj)!;
            var versionId = json.Value<string>("VersionId") ?? "";
            var version = await VersionRow(versionId);
            if (version == null)
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();
            return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(version);
        }
        catch (TalteRexException ex) { return ex.GetAPIResult(); }
        catch (Exception ex) { return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message); }
    }

    // Switch a page to a version — by default into the draft, which stays unpublished until the
    // user publishes; with Publish it also goes live.
    public async Task<APIResult> RestorePageVersion(object obj)
    {
        try
        {
            var request = ReadRequest<JObject>(obj)!;
            var version = await VersionRow(request.Value<string>("VersionId") ?? "");
            if (version == null)
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();

            // The page comes from the version's own PageId, so the request needs only the version
            // id.
            var pageId = version.GetValueOrDefault("PageId")?.ToString() ?? "";
            var page = await PageRow(pageId);
            if (page == null)
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();

            var content = new Dictionary<string, object?>();
            // Columns that are null in the version are left out, so the page keeps its current
            // value for them instead of having it cleared.
            foreach (var column in VersionedColumns)
            {
                var value = version.GetValueOrDefault(column);
                if (value != null) content[column] = value;
            }

            // Only a JSON true counts; a missing Publish or false restores into the draft alone.
            var publish = request.Value<bool?>("Publish") == true;
            // Clearing IsDraft in the same write as the content means the page goes out of draft
            // together with the restored content.
            if (publish) content["IsDraft"] = false;

            var updated = await Update("OBROVIK_APP_WEBSITE_STUDIO_PAGES", pageId, content, false);
            if (!updated.Success)
                return updated;

            // PublishPageVersion runs only after the page write succeeds, because it snapshots the
            // row as stored; if the restored content already matches the live version, it adds
            // nothing.
            if (publish)
            {
                await PublishPageVersion(pageId, $"Restored the version of {version.GetValueOrDefault("PublishedOn")}");
            }

            return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                ["PageId"] = pageId,
                ["Published"] = publish,
            });
        }
        catch (TalteRexException ex) { return ex.GetAPIResult(); }
        catch (Exception ex) { return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message); }
    }

    /// <summary>
    /// Overwrites the page's versioned columns with the live version's values and leaves IsDraft
    /// unchanged.
    /// </summary>
    public async Task<APIResult> DiscardPageChanges(object obj)
    {
        try
        {
            var pageId = ReadRequest<JObject>(obj)!.Value<string>("PageId") ?? "";
            var live = (await VersionsOf(pageId)).FirstOrDefault(v => IsTrue(v.GetValueOrDefault("IsLive")));
            // A page with no live version has nothing to fall back to, so this returns
            // page-not-found even if the page exists.
            if (live == null)
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();

            var content = new Dictionary<string, object?>();
            foreach (var column in VersionedColumns)
            {
                var value = live.GetValueOrDefault(column);
                if (value != null) content[column] = value;
            }
            var updated = await Update("OBROVIK_APP_WEBSITE_STUDIO_PAGES", pageId, content, false);
            return updated.Success
                ? WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(new Dictionary<string, object?> { ["PageId"] = pageId })
                : updated;
        }
        catch (TalteRexException ex) { return ex.GetAPIResult(); }
        catch (Exception ex) { return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message); }
    }

    /// Renders a page as its site would serve it, at the requested path or the page's own route.
    public async Task<APIResult> RenderPagePreview(object obj)
    {
        try
        {
            var request = ReadRequest<JObject>(obj)!;
            var page = await PageRow(request.Value<string>("PageId") ?? "");
            if (page == null)
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();

            // A given Path is used only if it starts with '/'; otherwise the page's own route is
            // rendered.
            var given = request.Value<string>("Path");
            var raw = given != null && given.StartsWith('/') ? given : RouteOf(page);
            var path = NormalizePath(raw);
            var site = await ResolveSite(path, page);
            if (site == null)
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();
            // The query values are taken from the raw path, before normalizing, and the site's
            // RedirectUrl is cleared on a copy so the preview renders this page and not the site's
            // redirect.
            var (status, html) = await RenderDocument(site with { RedirectUrl = null }, path, QueryValues(raw));

            // A preview is private and transient — keep it out of search engines.
            var noindex = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            // The tag is added only when a closing head tag is found after position zero; a
            // document without one is returned unchanged.
            if (noindex > 0) html = html.Insert(noindex, "<meta name=\"robots\" content=\"noindex\"/>");

            return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                ["PageId"] = page.GetValueOrDefault("Id"),
                ["Address"] = path,
                ["Draft"] = IsTrue(page.GetValueOrDefault("IsDraft")),
                ["Status"] = status,
                ["Html"] = html,
            });
        }
        catch (TalteRexException ex) { return ex.GetAPIResult(); }
        catch (Exception ex) { return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message); }
    }

    // Before the first content edit of a published page that has no live version yet,
    // its current state is kept as the live version.
    private async Task BeforePageUpdate(object? id, Dictionary<string, object?>? data)
    {
        // Writes that touch IsDraft are left to AfterPageWrite, so a publish and a snapshot never
        // both run for one write.
        if (id == null || data == null || data.ContainsKey("IsDraft")) return;
        if (!VersionedColumns.Any(data.ContainsKey)) return;
        var pageId = id.ToString()!;
        var page = await PageRow(pageId);
        // Draft pages are skipped, and so are pages that already have a live version, so the
        // snapshot is made at most once per live period.
        if (page == null || IsTrue(page.GetValueOrDefault("IsDraft"))) return;
        if ((await VersionsOf(pageId)).Any(v => IsTrue(v.GetValueOrDefault("IsLive")))) return;
        // The row is read as stored, so this must run before the edit is written, or the snapshot
        // would hold the edited content.
        await InsertVersion(pageId, page, "As published before drafts", true);
    }

    // A write that takes a page out of draft publishes its state as a new live version.
    private async Task AfterPageWrite(object? id, Dictionary<string, object?>? data, APIResult result)
    {
        if (!result.Success || id == null || data == null) return;
        // Only writes that set IsDraft are considered; any other write does nothing here.
        if (!data.TryGetValue("IsDraft", out var draft)) return;
        // A request value can come in as a JToken, so it is unwrapped before IsTrue; only a value
        // that is not true, that is a move out of draft, leads on to publishing.
        if (IsTrue(draft is JToken token ? token.ToObject<object>() : draft)) return;
        await PublishPageVersion(id.ToString()!, null);
    }

    /// Copies the changed versioned columns into the page's live version.
    private async Task SyncLiveVersion(string pageId, Dictionary<string, object?> data)
    {
        // Only versioned columns present in the write are copied, and a null in the write is
        // copied as null.
        var changes = VersionedColumns.Where(data.ContainsKey)
            .ToDictionary(c => c, c => data[c]);
        if (changes.Count == 0) return;
        var live = (await VersionsOf(pageId)).FirstOrDefault(v => IsTrue(v.GetValueOrDefault("IsLive")));
        // Pages without a live version, such as drafts never published, are left alone.
        if (live == null) return;
        await Update("OBROVIK_APP_WEBSITE_STUDIO_PAGE_VERSIONS", live["Id"]!, changes, true);
    }

    /// <summary>
    /// Loads every page row, with no filter, and gives published pages their live content.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> LivePages()
        => await WithLiveVersions(await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", []));

    /// A test page is one whose Variables mark it testOnly.
    private static bool IsTestPage(Dictionary<string, object?> page)
    {
        // A missing testOnly key gives null, and the page is then not a test page.
        var res = ParseObject(page.GetValueOrDefault("Variables"))["testOnly"];
        if (res == null) return false;
        // Only a JSON true or the string "true" in any case marks a test page; for example, "TRUE"
        // counts but 1 does not.
        if (res.Type == Newtonsoft.Json.Linq.JTokenType.Boolean) return (bool)res;
        if (res.Type == Newtonsoft.Json.Linq.JTokenType.String)
            return string.Equals((string?)res, "true", StringComparison.OrdinalIgnoreCase);
        return false;
    }

    /// Published pages take their versioned content from their live version; test pages are
    /// left out, and pages without a live version keep their row content.
    private async Task<List<Dictionary<string, object?>>> WithLiveVersions(List<Dictionary<string, object?>> pages)
    {
        // Test pages are removed before anything else, so they never appear in the result, draft
        // or not.
        pages = pages.Where(p => !IsTestPage(p)).ToList();
        if (pages.Count == 0) return pages;
        await EnsureVersionsCollection();
        var live = await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGE_VERSIONS", [
            new() { Name = "IsLive", Value = true, Condition = AttributeCondition.Equal },
        ]);
        if (live.Count == 0) return pages;
        // Keys ignore case so page ids match whatever case they were stored in; if a page somehow
        // has two live versions, the one later in the query result wins.
        var byPage = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        foreach (var version in live)
            if (version.GetValueOrDefault("PageId")?.ToString() is { } id) byPage[id] = version;
        return pages.Select(p =>
        {
            // Drafts keep their row content so their unpublished edits are what is shown to the
            // editor.
            if (!IsTrue(p.GetValueOrDefault("IsDraft"))
                && p.GetValueOrDefault("Id")?.ToString() is { } id
                && byPage.TryGetValue(id, out var version))
            {
                // The merge works on a copy, so the row returned by Query is not changed.
                var merged = new Dictionary<string, object?>(p);
                foreach (var column in VersionedColumns)
                {
                    var value = version.GetValueOrDefault(column);
                    if (value != null) merged[column] = value;
                }
                return merged;
            }
            return p;
        }).ToList();
    }

    /// <summary>
    /// Publishes the page's current row as a new live version unless it already matches the live
    /// one, which keeps repeated publishes from adding identical versions.
    /// </summary>
    private async Task PublishPageVersion(string pageId, string? note)
    {
        var page = await PageRow(pageId);
        if (page == null) return;
        var versions = await VersionsOf(pageId);
        var live = versions.FirstOrDefault(v => IsTrue(v.GetValueOrDefault("IsLive")));
        if (live != null && SameVersion(page, live)) return;

        // The row is inserted as not live and then flagged live using the returned id; if no id
        // comes back, nothing else changes.
        var inserted = await InsertVersion(pageId, page, note, isLive: false);
        if (inserted == null) return;
        await Update("OBROVIK_APP_WEBSITE_STUDIO_PAGE_VERSIONS", inserted, new()
        {
            ["IsLive"] = true,
        }, true);
        // The old live versions come from the list read before the insert, so the new version is
        // never among those unset here.
        foreach (var retired in versions.Where(v => IsTrue(v.GetValueOrDefault("IsLive"))))
            await Update("OBROVIK_APP_WEBSITE_STUDIO_PAGE_VERSIONS", retired["Id"]!, new()
            {
                ["IsLive"] = false,
            }, true);
        // Rows past the first 29, in the order VersionsOf returns them, are deleted, so together
        // with the new row at most 30 are kept; for example, 35 earlier versions lose the last 6.
        foreach (var stale in versions.Skip(29))
        {
            if (Guid.TryParse(stale.GetValueOrDefault("Id")?.ToString(), out var staleId))
                await Delete("OBROVIK_APP_WEBSITE_STUDIO_PAGE_VERSIONS", staleId);
        }
    }

    /// Stores a snapshot of the page's versioned columns as a version row and returns its id.
    private async Task<object?> InsertVersion(string pageId, Dictionary<string, object?> page, string? note,
        bool isLive = true)
    {
        // Stores a snapshot of the page's versioned columns as a new version row and returns its
        // id.
        await EnsureVersionsCollection();
        var content = new Dictionary<string, object?>
        {
            ["PageId"] = pageId,
            ["IsLive"] = isLive,
            ["PublishedOn"] = DateTime.UtcNow.ToString("o"),
        };
        foreach (var column in VersionedColumns)
        {
            var value = page.GetValueOrDefault(column);
            if (value != null) content[column] = value;
        }
        // Blank notes are dropped and long ones are cut; a 250-character note keeps its first 200
        // characters.
        if (!string.IsNullOrWhiteSpace(note)) content["Note"] = note.Length > 200 ? note[..200] : note;
        var inserted = await Insert("OBROVIK_APP_WEBSITE_STUDIO_PAGE_VERSIONS", content, await GetUserId());
        // A failed insert is only logged, not thrown, so the page write that caused it still
        // succeeds.
        if (!inserted.Success)
        {
            _logger.LogWarning("Website Studio could not keep a page version: {Error}", inserted.ErrorCode);
        }
        return InsertedId(inserted);
    }

    /// Compares the versioned columns only, treating nulls as empty.
    private static bool SameVersion(Dictionary<string, object?> page, Dictionary<string, object?> version)
        => VersionedColumns.All(c => (page.GetValueOrDefault(c)?.ToString() ?? "")
            == (version.GetValueOrDefault(c)?.ToString() ?? ""));

    /// <summary>
    /// A non-GUID id returns null without querying the pages collection.
    /// </summary>
    private async Task<Dictionary<string, object?>?> PageRow(string pageId)
        => Guid.TryParse(pageId, out var id)
            ? (await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", [
                new() { Name = "Id", Value = pageId, Condition = AttributeCondition.Equal },
            ])).FirstOrDefault()
            : null;

    private async Task<Dictionary<string, object?>?> VersionRow(string versionId)
    {
        // A malformed id returns null before the versions collection is touched.
        if (!Guid.TryParse(versionId, out _)) return null;
        await EnsureVersionsCollection();
        return (await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGE_VERSIONS", [
            new() { Name = "Id", Value = versionId, Condition = AttributeCondition.Equal },
        ])).FirstOrDefault();
    }
}
