/*
 * Serves the media and post helpers behind the ads manager: minting preview links, deleting stored
 * files, checking images against each target's limits, and turning request input into normalized
 * targets, post types, captions, overrides and publish times. Preview links come from the Media
 * Provider, with a presigned object-storage link as the second choice, and failures are logged
 * rather than thrown wherever one broken file should not fail a whole page or a delete. Stored
 * post rows are read back through small accessors that share defaults, and ContentHash builds the
 * fingerprint an approval is tied to from those same accessors. Drafting and approving are gated
 * by authorization policies whose answers are cached for the rest of the HTTP request, and
 * InstallUpdate runs the versioned upgrade scripts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Abstractions.Providers.Object.Storage;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
{
    /// <summary>
    /// Resolves a preview link through the attached Media Provider first, falling back to object
    /// storage when that provider is available.
    /// </summary>
    private async Task<string> MintMediaUrl(string mediaId)
    {
        // A non-empty id that is not a GUID is a legacy storage key and goes straight to the
        // object-storage fallback when that provider exists; otherwise it fails with MEDIA_NOT_FOUND.
        if (!Guid.TryParse(mediaId, out Guid mediaGuid))
        {
            if (!string.IsNullOrEmpty(mediaId) && _componentContext.IsProviderAvailable(TalteRexProviderType.Object_Storage))
            {
                return await MintLegacyObjectUrl(mediaId);
            }
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_NOT_FOUND, mediaId);
        }
        APIResult result;
        try
        {
            result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Media().GetMediaUrlById,
                Data = new GetMediaUrlByIdModel { Id = mediaGuid }
            });
        }
        catch (Exception exception)
        {
            // An exception from the provider is reported as STORAGE_FAILED instead of falling
            // back; only an unsuccessful or empty answer reaches the fallback below.
            throw StorageError(exception.Message);
        }
        // A successful call still counts only when its data is a non-empty string.
        if (result.Success && result.Data is string uri && uri.Length > 0)
        {
            return uri;
        }
        if (_componentContext.IsProviderAvailable(TalteRexProviderType.Object_Storage))
        {
            return await MintLegacyObjectUrl(mediaId);
        }
        throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_NOT_FOUND, mediaId);
    }

    /// <summary>
    /// Asks object storage for a presigned link to the key and accepts whichever shape the answer
    /// takes: a plain string starting with "http", a JSON string, or an object with DownloadUrl,
    /// Url or PresignedUrl, tried in that order.
    /// </summary>
    private async Task<string> MintLegacyObjectUrl(string objectKey)
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = TalteRex.Abstractions.Core.Actions.Get().Provider().ObjectStorage().GetPresignedUrl,
            Data = new GetPresignedUrlRequestModel { Bucket = "obrovik-app-ads-manager", ObjectKey = objectKey, Expiry = PostRules.MediaUrlSeconds }
        });
        if (!result.Success)
        {
            // An unsuccessful storage result is rethrown carrying the whole result rather than
            // being mapped to MEDIA_NOT_FOUND.
            throw new AdsManagerResultException(result);
        }
        if (result.Data is string direct && direct.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return direct;
        }
        JsonElement element = AdsManagerJson.ToElement(result.Data);
        string? url = element.ValueKind == JsonValueKind.String ? element.GetString() : AdsManagerJson.Prop(element, "DownloadUrl") ?? AdsManagerJson.Prop(element, "Url") ?? AdsManagerJson.Prop(element, "PresignedUrl");
        // A missing or whitespace-only link from every shape ends in MEDIA_NOT_FOUND naming the
        // key.
        return string.IsNullOrWhiteSpace(url) ? throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_NOT_FOUND, objectKey) : url;
    }

    /// <summary>Deletes the stored object; failure to delete it should not hide the record delete.</summary>
    private async Task DeleteStoredObject(string mediaId)
    {
        // Every exception in here is caught and logged, so a caller deleting the record always
        // carries on.
        try
        {
            if (Guid.TryParse(mediaId, out Guid mediaGuid))
            {
                APIResult deleted = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Media().DeleteMedia,
                    Data = new DeleteMediaModel { Id = mediaGuid }
                });
                // Only a successful Media Provider delete ends the method; a failed one, or an id
                // that is not a GUID, moves on to object storage when that provider exists.
                if (deleted.Success)
                {
                    return;
                }
            }
            if (!_componentContext.IsProviderAvailable(TalteRexProviderType.Object_Storage))
            {
                _logger.LogWarning("[AdsManager] Deleting media {Media} failed", mediaId);
                return;
            }
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().ObjectStorage().DeleteObject,
                Data = new DeleteObjectRequestModel { Bucket = "obrovik-app-ads-manager", ObjectKey = mediaId }
            });
            if (!result.Success)
            {
                _logger.LogWarning("[AdsManager] Deleting media {Media} failed: {Message}", mediaId, result.Message);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning("[AdsManager] Deleting media {Media} failed: {Message}", mediaId, exception.Message);
        }
    }

    /// <summary>
    /// Logs the real reason but returns an error with an empty detail, so the provider's message
    /// stays in the log and is not passed to the caller.
    /// </summary>
    private AdsManagerResultException StorageError(string reason)
    {
        _logger.LogWarning("[AdsManager] Media Provider failed: {Reason}", reason);
        return Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).STORAGE_FAILED, "");
    }

    /// <summary>The media rows of a project, in the order of the ids given.</summary>
    private async Task<List<Dictionary<string, object>>> MediaRows(ProjectScope project, IEnumerable<Guid> ids)
    {
        // Materialized once, so the ids are enumerated only once even if the caller passes a lazy
        // sequence.
        List<Guid> wanted = ids.ToList();
        if (wanted.Count == 0)
        {
            return [];
        }
        // Loads every media row of the project and filters in memory; the row ids must be unique,
        // since ToDictionary throws on a repeated key.
        List<Dictionary<string, object>> rows = await Query("OBROVIK_APP_ADS_MANAGER_POST_MEDIA", new List<DatabaseQuerySearchItem> { InProject(project) }, null);
        Dictionary<Guid, Dictionary<string, object>> byId = rows.ToDictionary(RowId);
        // Ids with no row are dropped and a repeated id yields its row twice; for example ids [B,
        // X, A] with rows A and B give [B, A].
        return wanted.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    /// <summary>
    /// The media view with its "PreviewUrl". An object can be listed yet missing from the store: then
    /// the link is simply absent, instead of one missing file blanking the whole page.
    /// </summary>
    private async Task<Dictionary<string, object?>> MediaViewWithLink(Dictionary<string, object> row)
    {
        var view = MediaView(row);
        try
        {
            // A row without an ObjectKey passes an empty string, which fails the GUID check and
            // lands in the catch below with a null link.
            view["PreviewUrl"] = await MintMediaUrl(Text(row, "ObjectKey") ?? "");
        }
        catch (Exception exception)
        {
            _logger.LogInformation("[AdsManager] No preview link for media {Media}: {Message}", RowId(row), exception.Message);
            view["PreviewUrl"] = null;
        }
        return view;
    }

    /// <summary>
    /// Links are minted one row at a time, awaiting each, so the views keep the order of the rows.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> MediaViewsWithLinks(List<Dictionary<string, object>> rows)
    {
        List<Dictionary<string, object?>> views = [];
        foreach (Dictionary<string, object> row in rows)
        {
            views.Add(await MediaViewWithLink(row));
        }
        return views;
    }

    /// <summary>Every media field is known from when the file was uploaded, so no storage call is needed.</summary>
    private static Dictionary<string, object?> MediaView(Dictionary<string, object> row)
    {
        // Width and height stay null when the column is absent, which makes MediaIssues skip the
        // aspect-ratio check.
        int? width = NullableInt(row, "Width");
        int? height = NullableInt(row, "Height");
        long size = AdsManagerJson.ToLong(AdsManagerJson.Get(row, "SizeBytes"), 0L);
        string kind = Text(row, "Kind") ?? "";
        string format = Text(row, "Format") ?? "";
        return new()
        {
            ["Id"] = RowId(row),
            ["FileName"] = Text(row, "FileName"),
            ["Kind"] = kind,
            ["Format"] = format,
            ["Width"] = width,
            ["Height"] = height,
            ["SizeBytes"] = size,
            ["CreatedOn"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CreatedOn")),
            ["Targets"] = PostTargets.All.ToDictionary(
                target => target, target => MediaIssues(target, kind, format, width, height, size))
        };
    }

    /// <summary>The reasons the image cannot be published to a target.</summary>
    private static List<string> MediaIssues(string target, string kind, string format, int? width, int? height, long size)
    {
        // Only images are checked: any other kind gets an empty list for every target.
        List<string> issues = [];
        if (target == "INSTAGRAM" && kind == "IMAGE")
        {
            if (format != "JPEG")
            {
                issues.Add("Instagram images must be JPEG (this one is " + format + "); upload a JPEG or post it to the Page only");
            }
            // The limit is 8 × 1024 × 1024 = 8,388,608 bytes; a file of exactly that size still
            // passes.
            if (size > PostRules.InstagramImageMaxBytes)
            {
                issues.Add("Instagram images must be 8 MB or less");
            }
            // Comparisons against a null int? are false, so the ratio is checked only when both
            // sides are known and positive, which also keeps the division away from a zero height.
            if (width > 0 && height > 0)
            {
                double ratio = (double)width.Value / height.Value;
                // The bounds sit just outside 4:5 (0.8) and 1.91:1, leaving a little tolerance;
                // 1080x1350 gives 0.8 and passes, while 1080x1920 gives 0.5625 and fails.
                if (ratio < 0.795 || ratio > 1.9149999999999998)
                {
                    issues.Add($"Instagram images must be between 4:5 and 1.91:1 (this one is {width}x{height})");
                }
            }
        }
        // Page images face only a size limit of 10 × 1024 × 1024 = 10,485,760 bytes, with no
        // format or ratio rule.
        if (target == "PAGE" && kind == "IMAGE" && size > PostRules.FacebookImageMaxBytes)
        {
            issues.Add("Facebook images must be 10 MB or less");
        }
        return issues;
    }

    private static int? NullableInt(IDictionary<string, object> row, string column)
    {
        object? raw = AdsManagerJson.Get(row, column);
        // An absent or null value stays null, while a present one goes through ToInt with 0 as its
        // fallback.
        return raw == null ? null : AdsManagerJson.ToInt(raw, 0);
    }

    public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
    {
        // Passes the list of versions that have upgrade scripts, currently only "0.0.11", and lets
        // UpdateScriptRange call back into RunInstallUpdateScript for the versions it selects.
        return await UpdateScriptRange.RunAsync(currentVersion, targetVersion, ["0.0.11"],
            version => RunInstallUpdateScript(componentContext, version));
    }

    public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
    {
        // Version "0.0.11" adds and backfills the organization column on OrganizationCollections;
        // any other version has no work and reports VERSION_UPDATED as success.
        return version switch
        {
            "0.0.11" => await OrganizationColumnMigration.AddAndBackfillAsync(componentContext.Actions, componentContext.Environment, OrganizationCollections),
            _ => CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult()
        };
    }

    public Task<APIResult> DraftPosts(object obj)
    {
        return Task.FromResult(TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult());
    }

    public Task<APIResult> ApprovePosts(object obj)
    {
        return Task.FromResult(TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult());
    }

    private static List<string> SplitEmails(string? value) =>
        (value ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(address => address.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private async Task<bool> IsPolicyAllowed(string action)
    {
        // Root users always pass; each policy is checked once per request.
        if (IsCurrentUserRoot())
        {
            return true;
        }
        // The cache key carries the action name, so each policy has its own slot in
        // HttpContext.Items.
        string key = "OBROVIK_APP_ADS_MANAGER_ALLOWED_" + action;
        IDictionary<object, object?>? items = _contextAccessor?.HttpContext?.Items;
        if (items != null && items.TryGetValue(key, out object? cached) && cached is bool cachedAllowed)
        {
            return cachedAllowed;
        }
        // Starts as denied, so a failed or throwing authorization call leaves the answer false.
        bool allowed = false;
        try
        {
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authorization().IsActionAllowed,
                Data = new IsActionAllowedModel { ComponentCode = GetCode(), ActionName = action }
            });
            allowed = result.Success;
        }
        catch (Exception exception)
        {
            _logger.LogWarning("[AdsManager] Checking the {Action} policy failed: {Message}", action, exception.Message);
        }
        if (items != null)
        {
            // A denial, including one caused by an exception, is cached too, so later checks in
            // the same request do not retry; without an HttpContext nothing is cached and every
            // call asks again.
            items[key] = allowed;
        }
        return allowed;
    }

    private async Task RequireDrafter()
    {
        if (!await IsPolicyAllowed(DraftPostsAction))
        {
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).DRAFT_NOT_ALLOWED, "");
        }
    }

    private async Task RequireApprover()
    {
        if (!await IsPolicyAllowed(ApprovePostsAction))
        {
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).APPROVE_NOT_ALLOWED, "");
        }
    }

    private string RequestSource()
    {
        HttpContext? context = _contextAccessor?.HttpContext;
        // No HttpContext means a background job; an Origin or Referer header marks a browser call,
        // and anything else is treated as a direct API call.
        return context is null ? "JOB"
            : context.Request.Headers.ContainsKey("Origin") || context.Request.Headers.ContainsKey("Referer") ? "UI" : "API";
    }

    private async Task<Dictionary<string, object>> RequirePost(ProjectScope project, string postId)
    {
        if (!Guid.TryParse(postId, out Guid id))
        {
            // A malformed id is reported as a missing PostId rather than as a post that was not
            // found.
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).REQUIRED_FIELD_MISSING, "PostId");
        }
        // Filtering by project as well as id means a post in another project is reported as not
        // found.
        Dictionary<string, object>? row = (await Query("OBROVIK_APP_ADS_MANAGER_POSTS", new List<DatabaseQuerySearchItem> { Eq("Id", id), InProject(project) }, null)).FirstOrDefault();
        return row ?? throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).POST_NOT_FOUND, "");
    }

    /// <summary>
    /// A row without a State is treated as a draft.
    /// </summary>
    private static string PostState(IDictionary<string, object> row) => Text(row, "State") ?? "DRAFT";

    /// <summary>The targets are stored as a comma-separated string.</summary>
    private static List<string> PostTargetsOf(IDictionary<string, object> row) =>
        (Text(row, "Targets") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>The media ids as a JSON array string; anything that is not an id is ignored.</summary>
    private static List<Guid> PostMediaIds(IDictionary<string, object> row)
    {
        // Anything but a JSON array yields an empty list; items may be strings or other JSON
        // values read as text.
        JsonElement element = AdsManagerJson.ToElement(AdsManagerJson.Get(row, "MediaIds"));
        return element.ValueKind != JsonValueKind.Array ? []
            : element.EnumerateArray().Select(item => Guid.TryParse(item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString(), out Guid id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty).ToList();
    }

    private static DateTime? PublishAtOf(IDictionary<string, object> row) => AdsManagerJson.ToDate(AdsManagerJson.Get(row, "PublishAt"));

    /// <summary>
    /// A hash of the post content an approver reads. Overrides count only for the post's own targets,
    /// and a post without any hashes the same as before overrides existed.
    /// </summary>
    private static string ContentHash(IEnumerable<string> targets, string postType, string? message, string? link, IEnumerable<Guid> mediaIds, IReadOnlyDictionary<string, string>? overrides = null)
    {
        // Targets are sorted ordinally so their order does not change the hash, while media ids
        // keep their order, so reordering the media does.
        string[] sorted = targets.OrderBy(t => t, StringComparer.Ordinal).ToArray();
        // Overrides for targets the post does not use are dropped and the rest sorted by key, so
        // unused overrides never alter the hash.
        Dictionary<string, string> deciding = (overrides ?? new Dictionary<string, string>())
            .Where(pair => sorted.Contains(pair.Key)).OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value);
        string material = deciding.Count == 0
            ? JsonSerializer.Serialize(new { Targets = sorted, PostType = postType, Message = message ?? "", Link = link ?? "", MediaIds = mediaIds.Select(id => id.ToString("N")).ToArray() })
            : JsonSerializer.Serialize(new { Targets = sorted, PostType = postType, Message = message ?? "", Link = link ?? "", MediaIds = mediaIds.Select(id => id.ToString("N")).ToArray(), TextOverrides = deciding });
        // Produces 64 lowercase hex characters of SHA-256 over the UTF-8 JSON, with media ids in
        // the "N" form of 32 hex digits and no hyphens.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    /// <summary>
    /// Uses the same defaults as the rest of the code, FEED for a missing PostType, so a stored row
    /// and freshly posted input hash alike.
    /// </summary>
    private static string ContentHash(IDictionary<string, object> row) =>
        ContentHash(PostTargetsOf(row), Text(row, "PostType") ?? "FEED", Text(row, "Message"), Text(row, "Link"),
            PostMediaIds(row), TextOverridesOf(row));

    /// <summary>Per-target caption overrides; unknown targets and blank captions are skipped.</summary>
    private static Dictionary<string, string> TextOverridesOf(IDictionary<string, object> row)
    {
        Dictionary<string, string> result = [];
        JsonElement element = AdsManagerJson.ToElement(AdsManagerJson.Get(row, "TextOverrides"));
        // The column may hold the object itself or a JSON string containing it, so a string is
        // parsed once more; Clone keeps the element usable after the parsed document is gone.
        if (element.ValueKind == JsonValueKind.String)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(element.GetString() ?? "null");
                element = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                // Unparseable text yields no overrides instead of failing the read.
                return result;
            }
        }
        if (element.ValueKind != JsonValueKind.Object)
        {
            return result;
        }
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // Only names in PostTargets.All with a non-empty string value are kept; numbers, nulls
            // and empty strings are skipped.
            if (PostTargets.All.Contains(property.Name) && property.Value.ValueKind == JsonValueKind.String &&
                property.Value.GetString() is { Length: > 0 } message)
            {
                result[property.Name] = message;
            }
        }
        return result;
    }

    /// <summary>The caption a target publishes: its override when one exists, else the shared message.</summary>
    private static string? MessageFor(IDictionary<string, object> row, string target) =>
        TextOverridesOf(row).TryGetValue(target, out string? message) ? message : Text(row, "Message");

    /// <summary>Normalizes line breaks to "\n" before blank text is dropped.</summary>
    private static string? PostText(string? value) => Blank(value?.Replace("\r\n", "\n").Replace('\r', '\n'));

    /// <summary>Caption overrides worth keeping: stored under a real target, non-blank, distinct from the message.</summary>
    private static Dictionary<string, string> NormalizeOverrides(Dictionary<string, string> input, string? message)
    {
        Dictionary<string, string> result = [];
        foreach ((string target, string? body) in input)
        {
            // Uses the same aliasing and validation as the targets, so "fb" is stored under PAGE
            // and an unknown key throws DATA_NOT_VALID; when two keys map to one target the later
            // one wins.
            string normal = NormalizeTargets([target])[0];
            string? cleaned = PostText(body);
            // An override equal to the message, compared after cleaning, is dropped, because it
            // would publish the same text anyway.
            if (cleaned is not null && cleaned != message)
            {
                result[normal] = cleaned;
            }
        }
        return result;
    }

    /// <summary>When a post should go out: a UTC instant, or null for "as soon as possible".</summary>
    private static DateTime? ParseTime(string? value, string field)
    {
        // Blank means "as soon as possible"; a value without an offset is read as UTC.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // AssumeUniversal reads an offset-free value as UTC and AdjustToUniversal converts the
        // rest; "10:00+02:00" becomes 08:00 UTC.
        if (!DateTimeOffset.TryParse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out DateTimeOffset parsed))
        {
            // The error names the caller's field, so the client learns which input was unreadable.
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).DATA_NOT_VALID, field);
        }
        return parsed.UtcDateTime;
    }

    private static List<string> NormalizeTargets(IEnumerable<string> targets)
    {
        List<string> result = [];
        // A null sequence is treated as empty, and a null item becomes "", which fails the check
        // below.
        foreach (string item in targets ?? Enumerable.Empty<string>())
        {
            string target = (item ?? "").Trim().ToUpperInvariant();
            // Aliases are mapped before the check, so "Facebook", "fb" and "IG" are accepted while
            // "Twitter" throws DATA_NOT_VALID for Targets.
            if (target == "FACEBOOK" || target == "FB")
            {
                target = "PAGE";
            }
            if (target == "IG")
            {
                target = "INSTAGRAM";
            }
            if (!PostTargets.All.Contains(target))
            {
                throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).DATA_NOT_VALID, "Targets");
            }
            // Duplicates after aliasing are dropped and first-seen order kept; ["fb", "Page",
            // "ig"] gives ["PAGE", "INSTAGRAM"].
            if (!result.Contains(target))
            {
                result.Add(target);
            }
        }
        return result;
    }

    private static string NormalizePostType(string postType)
    {
        // A blank type defaults to FEED; any other is trimmed and uppercased, so " story " is
        // checked as "STORY" against PostTypes.All.
        string normal = string.IsNullOrWhiteSpace(postType) ? "FEED" : postType.Trim().ToUpperInvariant();
        if (!PostTypes.All.Contains(normal))
        {
            throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).DATA_NOT_VALID, "PostType");
        }
        return normal;
    }
}
