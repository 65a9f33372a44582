/*
 * Stores post media bytes in object storage through provider actions, keyed by object key, and
 * mints one-hour download links for them. Post rows are read back through helpers that parse
 * targets, media ids, state and schedule time, and ContentHash fingerprints only the publishable
 * content so edits can be compared. Normalizers turn raw targets, post types, times and media ids
 * into canonical values or throw input errors. CheckPost merges general, per-target and per-media
 * rules into a PostCheck, which ThrowIfInvalid turns into a single error. Draft and approve rights
 * come from authorization policies that are asked once per HTTP request and cached in the request
 * items, and root users skip the check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Object.Storage;
using TalteRex.Abstractions.Providers.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.MetaAds
{
    // Stored-object media for posts and the posts themselves. Media rows live
    // in the component database; the bytes live in object storage. Posts are
    // the publishable unit: text, media and a link for one or more targets.
    public partial class MetaAdsApp
    {
        // Bucket for post media; created lazily.
        private const string MediaBucket = "obrovik-app-meta-ads";

        // Store the bytes and return the key the row points at. The provider
        // may create its own key; the object id it reports is authoritative.
        private async Task<string> StoreObject(byte[] bytes, string contentType)
        {
            // EnsureBucket runs first so the upload has somewhere to land; it never throws and
            // returns at once after its first run, so a missing bucket shows up as a failed upload
            // below.
            await EnsureBucket();
            // A fresh GUID is proposed as the key, and it is returned only when the provider
            // reports no key of its own.
            string objectKey = Guid.NewGuid().ToString();
            // The stream wraps the caller's array and is disposed in the finally block, whether
            // the upload succeeds or throws.
            MemoryStream stream = new MemoryStream(bytes);
            try
            {
                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Providers.Object.Storage.ObjectStorageProviderActionsExtension.ObjectStorage(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(TalteRex.Abstractions.Core.Actions.Get())).UploadObject,
                    Data = new UploadObjectRequestModel
                    {
                        Bucket = MediaBucket,
                        ObjectKey = objectKey,
                        Stream = stream,
                        ContentType = contentType
                    }
                });
                // A failed upload throws MetaAdsResultException carrying the provider's result,
                // and no key is returned.
                if (!result.Success)
                {
                    throw new MetaAdsResultException(result);
                }
                // Provider replies are normalized to a JsonElement and three shapes are tried in
                // order: an object with a non-empty ObjectId, a bare GUID string, and then
                // anything else, which falls back to the proposed key.
                JsonElement data = MetaAdsJson.ToElement(result.Data);
                if (data.ValueKind == JsonValueKind.Object)
                {
                    string assigned = MetaAdsJson.Prop(data, "ObjectId");
                    if (!string.IsNullOrEmpty(assigned))
                    {
                        return assigned;
                    }
                }
                // A string reply counts only if it parses as a GUID, and Parse plus ToString gives
                // the lowercase hyphenated form, so an upper-case or braced GUID comes back as
                // plain lowercase with hyphens.
                if (data.ValueKind == JsonValueKind.String && Guid.TryParse(data.GetString(), out _))
                {
                    return Guid.Parse(data.GetString()).ToString();
                }
                // Any other reply, including an object whose ObjectId is missing or empty, keeps
                // the locally generated key.
                return objectKey;
            }
            finally
            {
                stream.Dispose();
            }
        }

        // Creates the media bucket once; a failure is logged, not thrown.
        private async Task EnsureBucket()
        {
            // After the first call, whether it succeeded or not, later calls return without
            // touching storage.
            if (_bucketChecked)
            {
                return;
            }
            try
            {
                APIResult exists = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Providers.Object.Storage.ObjectStorageProviderActionsExtension.ObjectStorage(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(TalteRex.Abstractions.Core.Actions.Get())).BucketExists,
                    Data = new BucketExistsRequestModel { Bucket = MediaBucket }
                });
                // A failed existence check is read as "no bucket" and leads to a create attempt.
                if (!exists.Success)
                {
                    APIResult created = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = TalteRex.Abstractions.Providers.Object.Storage.ObjectStorageProviderActionsExtension.ObjectStorage(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(TalteRex.Abstractions.Core.Actions.Get())).CreateBucket,
                        Data = new CreateBucketRequestModel { Bucket = MediaBucket }
                    });
                    if (!created.Success)
                    {
                        // A refused create is only logged at information level, so the method
                        // carries on and any real storage problem surfaces when the upload runs.
                        _logger.LogInformation("[MetaAds] Bucket {Bucket} not created ({Message}); the storage plugin may not use buckets.", MediaBucket, created.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either call are swallowed and logged as warnings.
                _logger.LogWarning("[MetaAds] Checking bucket {Bucket} failed: {Message}", MediaBucket, ex.Message);
            }
            // The flag is set even after a failure or exception, so the bucket is never checked
            // again by this instance.
            _bucketChecked = true;
        }

        // A one-hour download URL for the object. Plugins return either a
        // bare URL or a small object; both are accepted.
        private async Task<string> MintMediaUrl(string objectKey)
        {
            // The key is passed through as given, with no existence check, so an unknown key fails
            // either through the provider result or through the blank-URL check below.
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Providers.Object.Storage.ObjectStorageProviderActionsExtension.ObjectStorage(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(TalteRex.Abstractions.Core.Actions.Get())).GetPresignedUrl,
                Data = new GetPresignedUrlRequestModel { Bucket = MediaBucket, ObjectKey = objectKey, Expiry = PostRules.MediaUrlSeconds }
            });
            if (!result.Success)
            {
                throw new MetaAdsResultException(result);
            }
            // A raw string starting with http in any case is taken as the URL before any JSON
            // handling.
            if (result.Data is string direct && direct.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return direct;
            }
            JsonElement data = MetaAdsJson.ToElement(result.Data);
            // Otherwise a JSON string is used as is, while an object is searched for DownloadUrl,
            // then Url, then PresignedUrl, and the first non-null value wins.
            string url = data.ValueKind == JsonValueKind.String
                ? data.GetString()
                : MetaAdsJson.Prop(data, "DownloadUrl") ?? MetaAdsJson.Prop(data, "Url") ?? MetaAdsJson.Prop(data, "PresignedUrl");
            // A blank or missing URL is reported as MEDIA_NOT_FOUND with the object key as detail,
            // not as a storage failure.
            return !string.IsNullOrWhiteSpace(url) ? url : throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).MEDIA_NOT_FOUND, objectKey);
        }

        // Best-effort removal of a stored object; failures are logged, not thrown.
        private async Task DeleteStoredObject(string objectKey)
        {
            // A failed result and an exception are logged with the same message and both
            // swallowed, so a caller's row deletion goes ahead whatever storage does.
            try
            {
                APIResult deleted = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Providers.Object.Storage.ObjectStorageProviderActionsExtension.ObjectStorage(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(TalteRex.Abstractions.Core.Actions.Get())).DeleteObject,
                    Data = new DeleteObjectRequestModel { Bucket = MediaBucket, ObjectKey = objectKey }
                });
                if (!deleted.Success)
                {
                    _logger.LogWarning("[MetaAds] Deleting media object {Key} failed: {Message}", objectKey, deleted.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[MetaAds] Deleting media object {Key} failed: {Message}", objectKey, ex.Message);
            }
        }

        // Media rows of the project's library in the order given (post order).
        private async Task<List<Dictionary<string, object>>> MediaRows(ProjectScope project, IEnumerable<Guid> ids)
        {
            // The ids are materialized once so the count check and the ordered projection below
            // enumerate the input only once.
            List<Guid> wanted = ids.ToList();
            if (wanted.Count == 0)
            {
                return [];
            }
            // All media rows of the project are loaded in one query and indexed by id, rather than
            // queried one id at a time.
            List<Dictionary<string, object>> all = await Query("OBROVIK_APP_META_ADS_POST_MEDIA", [InProject(project)]);
            Dictionary<Guid, Dictionary<string, object>> byId = all.ToDictionary(RowId);
            // The output follows the requested order and silently drops unknown ids, while
            // repeated ids repeat the row: [b, a, b, x] with x unknown gives rows b, a, b.
            return wanted.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
        }

        // The library view: the row plus per-target readiness issues (an empty
        // list means the file satisfies that target's media rules).
        private static Dictionary<string, object?> MediaView(Dictionary<string, object> row)
        {
            // Width and height stay null when absent, so MediaIssues skips the aspect check
            // instead of treating the file as 0x0.
            int? width = NullableInt(row, "Width");
            int? height = NullableInt(row, "Height");
            string kind = Text(row, "Kind") ?? "";
            string format = Text(row, "Format") ?? "";
            long size = MetaAdsJson.ToLong(MetaAdsJson.Get(row, "SizeBytes"));
            // Targets maps every known target to its MediaIssues list, built from the same kind,
            // format, size and dimensions shown in the view, so the library can flag files before
            // they are attached.
            return new Dictionary<string, object?>
            {
                ["Id"] = RowId(row),
                ["FileName"] = Text(row, "FileName"),
                ["Kind"] = kind,
                ["Format"] = format,
                ["Width"] = width,
                ["Height"] = height,
                ["SizeBytes"] = size,
                ["CreatedOn"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "CreatedOn")),
                ["Targets"] = PostTargets.All.ToDictionary(target => target, target => MediaIssues(target, kind, format, width, height, size))
            };
        }

        // Pre-flight media checks: Instagram's aspect/size/format limits and
        // Facebook's image size limit.
        private static List<string> MediaIssues(string target, string kind, string format, int? width, int? height, long size)
        {
            // Issues accumulate rather than stopping at the first, so one file can report several
            // problems at once.
            List<string> issues = [];
            if (target == "INSTAGRAM" && kind == "IMAGE")
            {
                if (format != "JPEG")
                {
                    issues.Add("Instagram images must be JPEG");
                }
                // 8388608 bytes is 8 × 1024 × 1024, so an image of 8,388,609 bytes already fails.
                if (size > PostRules.InstagramImageMaxBytes)
                {
                    issues.Add("Instagram images must be 8 MB or less");
                }
                // The aspect check runs only when both sides are known and positive, and a missing
                // or zero dimension skips it.
                if (width is > 0 && height is > 0)
                {
                    double ratio = width.Value / (double)height.Value;
                    // The 0.005 tolerance widens the range to 0.795–1.915: 1080x1350 gives 0.8 and
                    // passes, 1080x1080 gives 1.0 and passes, and 1000x1300 gives about 0.769 and
                    // fails.
                    if (ratio < PostRules.InstagramMinAspect - 0.005 || ratio > PostRules.InstagramMaxAspect + 0.005)
                    {
                        issues.Add($"Instagram images must be between 4:5 and 1.91:1 (this one is {width}x{height})");
                    }
                }
            }
            // Facebook only limits image size, at 10 × 1024 × 1024 bytes, and non-image kinds get
            // no per-file checks for either target.
            if (target == "PAGE" && kind == "IMAGE" && size > PostRules.FacebookImageMaxBytes)
            {
                issues.Add("Facebook images must be 10 MB or less");
            }
            return issues;
        }

        // The column as an int, or null when the row has no value.
        private static int? NullableInt(IDictionary<string, object> row, string column)
        {
            // Get is called twice, once to test for null and once to convert, with 0 passed as
            // ToInt's second argument.
            return MetaAdsJson.Get(row, column) != null ? MetaAdsJson.ToInt(MetaAdsJson.Get(row, column), 0) : null;
        }

        // Endpoints that carry the draft/approve policies; they only report success.
        public Task<APIResult> DraftPosts(object? obj)
        {
            // The result carries the generic COMPONENT_LOADED success code and no data, and the
            // method reads nothing from obj.
            return Task.FromResult(SuccessCodesExtensions.GetAPIResult(TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED, null, null, ""));
        }

        public Task<APIResult> ApprovePosts(object? obj)
        {
            return Task.FromResult(SuccessCodesExtensions.GetAPIResult(TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED, null, null, ""));
        }

        // Comma/semicolon/newline separated e-mail addresses.
        private static List<string> SplitEmails(string? value)
        {
            return (value ?? "")
                .Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(address => address.Contains('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Cached per request; root is always allowed.
        private async Task<bool> IsPolicyAllowed(string action)
        {
            // Root returns before the cache is read or written, so root answers are never stored.
            if (IsCurrentUserRoot())
            {
                return true;
            }
            // The key includes the action name, so draft and approve answers are cached separately
            // within the same request.
            string cacheKey = "OBROVIK_APP_META_ADS_ALLOWED_" + action;
            // Without an HTTP context there is no cache, and every call asks the authorization
            // provider again.
            IDictionary<object, object?>? items = _contextAccessor?.HttpContext?.Items;
            // Only a stored bool counts as a hit; a missing or non-bool entry falls through to a
            // fresh check.
            if (items != null && items.TryGetValue(cacheKey, out object? cached) && cached is bool hit)
            {
                return hit;
            }
            // Denied is the default, so an exception from the provider leaves allowed false.
            bool allowed = false;
            try
            {
                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Providers.Authorization.AuthorizationProviderActionsExtension.Authorization(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(TalteRex.Abstractions.Core.Actions.Get())).IsActionAllowed,
                    Data = new IsActionAllowedModel { ComponentCode = GetCode(), ActionName = action }
                });
                // Allowed means only that the provider call reported success; a failed result is
                // treated as a denial.
                allowed = result.Success;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[MetaAds] Checking the {Action} policy failed: {Message}", action, ex.Message);
            }
            if (items != null)
            {
                // Denials are cached as well, including those caused by an exception, so a later
                // check in the same request returns false without retrying.
                items[cacheKey] = allowed;
            }
            return allowed;
        }

        /// <summary>
        /// Throws DRAFT_NOT_ALLOWED with an empty detail when IsPolicyAllowed denies
        /// DraftPostsAction for the current user.
        /// </summary>
        private async Task RequireDrafter()
        {
            if (!await IsPolicyAllowed(DraftPostsAction))
            {
                throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).DRAFT_NOT_ALLOWED, "");
            }
        }

        /// <summary>
        /// Same pattern as RequireDrafter, for ApprovePostsAction and APPROVE_NOT_ALLOWED.
        /// </summary>
        private async Task RequireApprover()
        {
            if (!await IsPolicyAllowed(ApprovePostsAction))
            {
                throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).APPROVE_NOT_ALLOWED, "");
            }
        }

        // Where the calling code came from. Browser requests carry Origin /
        // Referer; job code runs without an HTTP context; anything else is an
        // API client.
        private string RequestSource()
        {
            // A null accessor and a null HttpContext both count as JOB.
            HttpContext? http = _contextAccessor?.HttpContext;
            if (http == null)
            {
                return "JOB";
            }
            // Only the presence of either header is checked, not its value, so any client sending
            // Origin or Referer is labelled UI.
            bool browser = http.Request.Headers.ContainsKey("Origin") || http.Request.Headers.ContainsKey("Referer");
            return browser ? "UI" : "API";
        }

        // The post with this id if it belongs to the project, else throws.
        private async Task<Dictionary<string, object>> RequirePost(ProjectScope project, string? postId)
        {
            // Unparseable, null and empty-GUID ids are all reported as a missing PostId before any
            // query runs.
            if (!Guid.TryParse(postId, out Guid id) || id == Guid.Empty)
            {
                throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).REQUIRED_FIELD_MISSING, "PostId");
            }
            // The project filter is part of the query, so a post from another project yields
            // POST_NOT_FOUND exactly like one that does not exist.
            Dictionary<string, object>? post = (await Query("OBROVIK_APP_META_ADS_POSTS", [Eq("Id", id), InProject(project)])).FirstOrDefault();
            return post ?? throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).POST_NOT_FOUND, "");
        }

        /// <summary>
        /// A row with no State reads as DRAFT.
        /// </summary>
        private static string PostState(IDictionary<string, object> row)
        {
            return Text(row, "State") ?? "DRAFT";
        }

        private static List<string> PostTargetsOf(IDictionary<string, object> row)
        {
            // Targets are stored as one comma-separated string: "PAGE, INSTAGRAM," yields [PAGE,
            // INSTAGRAM] and an absent value yields an empty list, with no mapping or validation
            // here.
            return (Text(row, "Targets") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        private static List<Guid> PostMediaIds(IDictionary<string, object> row)
        {
            // MediaIds must read as a JSON array, and any other shape gives an empty list.
            JsonElement ids = MetaAdsJson.ToElement(MetaAdsJson.Get(row, "MediaIds"));
            // String items are parsed directly and other items through their raw JSON text; items
            // that fail to parse, and the empty GUID, are dropped.
            return ids.ValueKind != JsonValueKind.Array
                ? []
                : ids.EnumerateArray().Select(item => Guid.TryParse(item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString(), out Guid id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToList();
        }

        private static DateTime? PublishAtOf(IDictionary<string, object> row)
        {
            return MetaAdsJson.ToDate(MetaAdsJson.Get(row, "PublishAt"));
        }

        // Canonical fingerprint of the post's content: targets, type, text,
        // link and attached media; not workflow or scheduling.
        private static string ContentHash(IEnumerable<string> targets, string postType, string? message, string? link, IEnumerable<Guid> mediaIds)
        {
            // Targets are sorted ordinally so PAGE,INSTAGRAM and INSTAGRAM,PAGE hash the same,
            // while media keep their order, so reordering a carousel changes the hash. Null text
            // and link become empty strings, making null and "" equal, and ids use the N format of
            // 32 hex digits without hyphens.
            string canonical = JsonSerializer.Serialize(new { Targets = targets.OrderBy(t => t, StringComparer.Ordinal).ToArray(), PostType = postType, Message = message ?? "", Link = link ?? "", MediaIds = mediaIds.Select(id => id.ToString("N")).ToArray() });
            // The SHA-256 digest is written as 64 lowercase hex characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        }

        private static string ContentHash(IDictionary<string, object> row)
        {
            // A missing PostType defaults to FEED, as in NormalizePostType, so a stored row and
            // fresh input with the same content hash alike.
            return ContentHash(PostTargetsOf(row), Text(row, "PostType") ?? "FEED", Text(row, "Message"), Text(row, "Link"), PostMediaIds(row));
        }

        // "2026-07-06T19:30:00Z" → UTC; empty → null. Parse failures are an
        // input error, not a server fault.
        private static DateTime? ParseTime(string? value, string field)
        {
            // Null, empty or whitespace-only input means "no time" rather than an error.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // Invariant culture keeps parsing independent of the server locale. AssumeUniversal
            // reads a value without an offset as UTC, and AdjustToUniversal converts one with an
            // offset, so 21:30 at +02:00 becomes 19:30 UTC.
            if (!DateTimeOffset.TryParse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed))
            {
                throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).DATA_NOT_VALID, field);
            }
            // UtcDateTime gives a DateTime of kind Utc, so stored schedule times carry no local
            // offset.
            return parsed.UtcDateTime;
        }

        private static List<string> NormalizeTargets(IEnumerable<string>? targets)
        {
            List<string> normalized = [];
            foreach (string raw in targets ?? Enumerable.Empty<string>())
            {
                // Each entry is trimmed and upper-cased and its aliases mapped before validation,
                // so a null entry becomes empty and fails the check: ["fb", "Page", "ig"] gives
                // [PAGE, INSTAGRAM].
                string target = (raw ?? "").Trim().ToUpperInvariant();
                target = target is "FACEBOOK" or "FB" ? "PAGE" : target;
                target = target == "IG" ? "INSTAGRAM" : target;
                if (!PostTargets.All.Contains(target))
                {
                    throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).DATA_NOT_VALID, "Targets");
                }
                // Duplicates after mapping collapse, and first-seen order is kept.
                if (!normalized.Contains(target))
                {
                    normalized.Add(target);
                }
            }
            return normalized;
        }

        private static string NormalizePostType(string? postType)
        {
            // A blank post type defaults to FEED, and any other value is trimmed and upper-cased
            // before the check, so " reel " becomes REEL.
            string value = string.IsNullOrWhiteSpace(postType) ? "FEED" : postType.Trim().ToUpperInvariant();
            if (!PostTypes.All.Contains(value))
            {
                throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).DATA_NOT_VALID, "PostType");
            }
            return value;
        }

        // Every id must be a media row of the project, in the given order.
        private async Task<List<Guid>> CheckMediaIds(ProjectScope project, IEnumerable<string>? mediaIds)
        {
            List<Guid> ids = [];
            // Every raw id must parse, and the first one that does not aborts with MEDIA_NOT_FOUND
            // carrying its raw text, before any query runs.
            foreach (string raw in mediaIds ?? Enumerable.Empty<string>())
            {
                if (!Guid.TryParse(raw, out Guid id))
                {
                    throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).MEDIA_NOT_FOUND, raw ?? "");
                }
                ids.Add(id);
            }
            // An empty list is valid and skips the query.
            if (ids.Count == 0)
            {
                return ids;
            }
            List<Dictionary<string, object>> rows = await MediaRows(project, ids);
            HashSet<Guid> known = rows.Select(RowId).ToHashSet();
            // MediaRows drops unknown ids, so checking against the returned ids finds the first
            // missing id in input order; repeated ids are allowed and returned as given.
            Guid missing = ids.FirstOrDefault(id => !known.Contains(id));
            return missing != Guid.Empty ? throw Fail(MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).MEDIA_NOT_FOUND, missing.ToString()) : ids;
        }

        // --- readiness -------------------------------------------------------

        // Merged readiness of a post: general problems plus per-target issues,
        // including the project's allowed and connected targets and the media
        // limits of each target.
        private MetaAdsApp.PostCheck CheckPost(MetaAdsApp.PostingSettings settings, List<string> targets, string postType, string? message, string? link, List<Dictionary<string, object>> media)
        {
            // Nothing here throws: every problem becomes a message in General or in the target's
            // list, and TargetNotAllowed marks problems about where to post rather than what.
            MetaAdsApp.PostCheck check = new MetaAdsApp.PostCheck();
            if (targets.Count == 0)
            {
                check.General.Add("Choose at least one target (PAGE, INSTAGRAM)");
            }
            // The link must be absolute with an http or https scheme, so a bare host and path or
            // an ftp address is rejected.
            if (!string.IsNullOrWhiteSpace(link) && (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)))
            {
                check.General.Add("The link must be a full http(s) address");
            }
            // Videos are counted once and reused by the reel rule and the per-target feed and
            // carousel checks.
            int videos = media.Count(row => Text(row, "Kind") == "VIDEO");
            switch (postType)
            {
                case "FEED":
                    // A feed takes zero or one media file, and with none it still needs text or a
                    // link.
                    if (media.Count > 1)
                    {
                        check.General.Add("A feed post has at most one image or video; use CAROUSEL for more");
                    }
                    else if (media.Count == 0 && string.IsNullOrWhiteSpace(message) && string.IsNullOrWhiteSpace(link))
                    {
                        check.General.Add("The post is empty: add text, a link or media");
                    }
                    break;
                case "CAROUSEL":
                    // Both bounds are inclusive: 1 or 11 files fail, while 2 and 10 pass.
                    if (media.Count < PostRules.CarouselMin || media.Count > PostRules.CarouselMax)
                    {
                        check.General.Add("A carousel needs 2 to 10 media files");
                    }
                    break;
                case "REEL":
                    // The single file must be a video, so one image fails and so do two videos;
                    // post types without a case here get no general media rule.
                    if (media.Count != 1 || videos != 1)
                    {
                        check.General.Add("A reel needs exactly one video");
                    }
                    break;
            }
            foreach (string target in targets)
            {
                // check.Target returns that target's list, so issues added to it land in the
                // per-target result.
                List<string> issues = check.Target(target);
                // Both a disallowed target and an unconnected one set TargetNotAllowed, which
                // makes ThrowIfInvalid report TARGET_NOT_ALLOWED ahead of media problems.
                if (!settings.AllowedTargets.Contains(target))
                {
                    issues.Add("This project does not allow posting here");
                    check.TargetNotAllowed = true;
                }
                if (!settings.IsConnected(target))
                {
                    // Any target other than PAGE gets the Instagram message, just as the else
                    // branch below applies Facebook rules to every non-Instagram target.
                    issues.Add(target == "PAGE" ? "No Facebook Page is set on the project" : "No Instagram account is set on the project");
                    check.TargetNotAllowed = true;
                }
                if (target == "INSTAGRAM")
                {
                    if (media.Count == 0)
                    {
                        issues.Add("Instagram posts need an image or video");
                    }
                    if (postType == "FEED" && videos > 0)
                    {
                        issues.Add("Media: Instagram publishes single videos as reels; use REEL");
                    }
                    if ((message ?? "").Length > PostRules.InstagramCaptionMax)
                    {
                        issues.Add("Instagram captions are at most 2200 characters");
                    }
                    // Hashtags are counted as '#' characters, so "##tag" counts as two.
                    if ((message ?? "").Count(c => c == '#') > PostRules.InstagramHashtagsMax)
                    {
                        issues.Add("Instagram allows at most 30 hashtags");
                    }
                    if (!string.IsNullOrWhiteSpace(link))
                    {
                        issues.Add("Instagram does not show links in posts; remove the link or post to the Page only");
                    }
                }
                else
                {
                    if ((message ?? "").Length > PostRules.FacebookMessageMax)
                    {
                        issues.Add("Facebook posts are at most 63206 characters");
                    }
                    if (postType == "CAROUSEL" && videos > 0)
                    {
                        issues.Add("Media: Facebook multi-photo posts take images only");
                    }
                }
                foreach (Dictionary<string, object> row in media)
                {
                    issues.AddRange(MediaIssues(target, Text(row, "Kind") ?? "", Text(row, "Format") ?? "", NullableInt(row, "Width"), NullableInt(row, "Height"), MetaAdsJson.ToLong(MetaAdsJson.Get(row, "SizeBytes"))).Select(issue => $"Media: {Text(row, "FileName")}: {issue}"));
                }
            }
            return check;
        }

        // Rejects an invalid post with the most specific error code and the
        // full list of reasons.
        private void ThrowIfInvalid(MetaAdsApp.PostCheck check)
        {
            // Error code precedence is TARGET_NOT_ALLOWED, then MEDIA_INVALID_FOR_TARGET when
            // MediaOnly holds, then POST_NOT_VALID, and the detail is always check.Summary().
            if (!check.Valid)
            {
                throw Fail(check.TargetNotAllowed ? MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).TARGET_NOT_ALLOWED
                    : check.MediaOnly ? MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).MEDIA_INVALID_FOR_TARGET
                    : MetaAdsAppErrorCodeExtension.MetaAdsApp(ErrorCodes.Get()).POST_NOT_VALID, check.Summary());
            }
        }
    }
}
