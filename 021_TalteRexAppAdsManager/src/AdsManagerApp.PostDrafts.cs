/*
 * Backs the posting back office with three flows: a readiness report, saving drafts, and a
 * per-target preview. GetPostingStatus reads the stored posting settings and credentials. It stops
 * early when required credentials are missing; otherwise it queries Meta through one MetaClient
 * for the token, page and Instagram details and folds them into a single Ready flag.
 * CreatePostDraft and UpdatePostDraft normalize input, write a row to OBROVIK_APP_ADS_MANAGER_POSTS,
 * record an audit entry, then re-read the row to return its stored view. PreviewPost re-checks a
 * stored post against the current settings without calling Meta, and each public method runs its
 * work inside Run under its own name.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : TalteRexAppBase, Interfaces.IAdsManagerApp
{
    /// <summary>
    /// Builds a nested status dictionary from stored settings, then, only when credentials are
    /// complete, adds live Meta lookups and computes Ready from them.
    /// </summary>
    public Task<APIResult> GetPostingStatus(object obj)
    {
        return Run("GetPostingStatus", async () =>
        {
            // Absent or unreadable input falls back to an empty model, so RequireProject alone
            // decides what a missing ProjectId means.
            var request = Helpers.AdsManagerJson.Read<Models.ProjectIdModel>(obj) ?? new Models.ProjectIdModel();
            var project = await RequireProject(request.ProjectId);
            var settings = ReadPostingSettings(project.Id);
            var credentials = BuildCredentials(ReadProjectSettings(project.Id));
            // An empty list from Missing is what makes Configured true and lets the live checks
            // below run.
            var missing = credentials.Missing(Constants.AdsManagerProjectFields.RequiredForMeta);
            // One timestamp feeds both the day's post count and CheckedAt, so the two describe the
            // same moment.
            var now = System.DateTime.UtcNow;
            // QuietHours is null only when QuietStart is unset; otherwise both ends are formatted
            // with an escaped colon, so a 22:00 start and 07:00 end give "22:00-07:00".
            var status = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
            {
                ["Configured"] = missing.Count == 0,
                ["Missing"] = missing,
                ["Caller"] = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                {
                    ["CanDraft"] = await IsPolicyAllowed(DraftPostsAction),
                    ["CanApprove"] = await IsPolicyAllowed(ApprovePostsAction),
                    ["IsManager"] = await IsProjectManager(),
                },
                ["Limits"] = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                {
                    ["MaxPostsPerDay"] = settings.MaxPostsPerDay,
                    ["PostsToday"] = await PostsOnDay(project, settings, now, System.Guid.Empty),
                    ["AllowedTargets"] = settings.AllowedTargets,
                    ["QuietHours"] = settings.QuietStart is null ? null : $"{settings.QuietStart:HH\\:mm}-{settings.QuietEnd:HH\\:mm}",
                    ["Timezone"] = settings.TimeZoneName,
                    ["AllowSelfApproval"] = settings.AllowSelfApproval,
                    ["ApproverEmailsSet"] = settings.ApproverEmails.Count > 0,
                },
                ["Storage"] = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                {
                    ["Available"] = _componentContext.IsProviderAvailable(TalteRexProviderType.Media),
                },
                ["Page"] = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                {
                    ["Configured"] = settings.PageId.Length > 0,
                    ["Id"] = settings.PageId.Length == 0 ? null : settings.PageId,
                },
                ["Instagram"] = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                {
                    ["Configured"] = settings.IgAccountId.Length > 0,
                    ["Id"] = settings.IgAccountId.Length == 0 ? null : settings.IgAccountId,
                },
                ["CheckedAt"] = now,
            };
            // Without all required credentials no client is built. Ready is false, Token is
            // absent, and Page and Instagram keep only their stored ids.
            if (missing.Count > 0)
            {
                status["Ready"] = false;
                return SuccessCodes.Get().AdsManagerApp().POSTING_STATUS_LOADED.GetAPIResult(status, null, "");
            }
            var client = new Meta.MetaClient(_componentContext.Http, credentials, _logger);
            // The readiness test below reads an Ok key that this callback never sets, so it relies
            // on Check adding Ok to the returned dictionary.
            status["Token"] = await Check(async () =>
            {
                var root = await client.DebugToken();
                // The debug response may wrap its fields in a data object; when it does not, the
                // root itself is read.
                var data = root.TryGetProperty("data", out var nested) ? nested : root;
                // A null scope becomes an empty string, which can never match a required scope.
                var scopes = Helpers.AdsManagerJson.Array(data, "scopes").Select(scope => scope.GetString() ?? "").ToList();
                // MissingScopes lists every PostingScopes entry absent from the granted list; with
                // required scopes a and b and only a granted, it is [b].
                return new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                {
                    ["Valid"] = data.TryGetProperty("is_valid", out var valid) && valid.ValueKind == JsonValueKind.True,
                    ["Scopes"] = scopes,
                    ["MissingScopes"] = PostingScopes.Where(scope => !scopes.Contains(scope)).ToList(),
                };
            });
            if (settings.PageId.Length > 0)
            {
                var page = await Check(async () =>
                {
                    // The page's access_token is requested only to test that one exists:
                    // CanPublish is true for any non-blank value.
                    var body = await client.Get(settings.PageId, new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
                    {
                        ["fields"] = "name,link,access_token",
                    });
                    return new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                    {
                        ["Name"] = Helpers.AdsManagerJson.Prop(body, "name"),
                        ["Link"] = Helpers.AdsManagerJson.Prop(body, "link"),
                        ["CanPublish"] = !string.IsNullOrWhiteSpace(Helpers.AdsManagerJson.Prop(body, "access_token")),
                    };
                });
                // Configured and Id are set after Check returns, so they are present even when the
                // lookup failed, and pageOk then demands Ok and CanPublish.
                page["Configured"] = true;
                page["Id"] = settings.PageId;
                // The picture is fetched in a separate call so its failure cannot affect Ok. The
                // reader walks picture.data.url and gives null if either level is not an object.
                page["PictureUrl"] = await TryPictureUrl(client, settings.PageId, "picture.type(normal)",
                    body => body.TryGetProperty("picture", out var picture)
                            && picture.ValueKind == JsonValueKind.Object
                            && picture.TryGetProperty("data", out var data)
                            && data.ValueKind == JsonValueKind.Object
                        ? Helpers.AdsManagerJson.Prop(data, "url")
                        : null);
                status["Page"] = page;
            }
            if (settings.IgAccountId.Length > 0)
            {
                var instagram = await Check(async () =>
                {
                    var body = await client.Get(settings.IgAccountId, new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
                    {
                        ["fields"] = "username,name",
                    });
                    var envelope = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                    {
                        ["Username"] = Helpers.AdsManagerJson.Prop(body, "username"),
                        ["Name"] = Helpers.AdsManagerJson.Prop(body, "name"),
                    };
                    // The quota request runs inside the same Check callback, so an exception there
                    // fails the whole Instagram lookup, not just the quota.
                    envelope["Quota"] = await InstagramQuota(client, settings.IgAccountId);
                    return envelope;
                });
                instagram["Configured"] = true;
                instagram["Id"] = settings.IgAccountId;
                instagram["PictureUrl"] = await TryPictureUrl(client, settings.IgAccountId, "profile_picture_url",
                    body => Helpers.AdsManagerJson.Prop(body, "profile_picture_url"));
                status["Instagram"] = instagram;
            }
            // The token passes only with Ok and Valid both true and a MissingScopes list of length
            // zero. If that list is absent, ?. yields null, which does not equal 0.
            var tokenOk = status["Token"] is System.Collections.Generic.Dictionary<string, object?> token
              && Equals(token.GetValueOrDefault("Ok"), true)
              && Equals(token.GetValueOrDefault("Valid"), true)
              && (token.GetValueOrDefault("MissingScopes") as System.Collections.Generic.List<string>)?.Count == 0;
            // An unconfigured page counts as fine; a configured one needs both Ok and CanPublish,
            // while Instagram below needs only Ok.
            var pageOk = status["Page"] is System.Collections.Generic.Dictionary<string, object?> pageStatus
              && (!Equals(pageStatus.GetValueOrDefault("Configured"), true)
                  || (Equals(pageStatus.GetValueOrDefault("Ok"), true)
                      && Equals(pageStatus.GetValueOrDefault("CanPublish"), true)));
            var instagramOk = status["Instagram"] is System.Collections.Generic.Dictionary<string, object?> instagramStatus
                              && (!Equals(instagramStatus.GetValueOrDefault("Configured"), true)
                                  || Equals(instagramStatus.GetValueOrDefault("Ok"), true));
            // Ready also needs at least one account id and available storage. A valid token with
            // all scopes, only Instagram configured and Ok, and storage present gives true.
            status["Ready"] = tokenOk
                              && pageOk
                              && instagramOk
                              && (settings.PageId.Length > 0 || settings.IgAccountId.Length > 0)
                              && status["Storage"] is System.Collections.Generic.Dictionary<string, object?> storage
                              && Equals(storage["Available"], true);
            // LastUsage is read from a static member of MetaClient, not from this request's client
            // instance.
            status["Usage"] = Meta.MetaClient.LastUsage;
            return SuccessCodes.Get().AdsManagerApp().POSTING_STATUS_LOADED.GetAPIResult(status, null, "");
        });
    }

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    // A failed or empty picture leaves the URL out of the status rather than failing it.
    private async Task<string?> TryPictureUrl(
        Meta.MetaClient client,
        string id,
        string fields,
        System.Func<JsonElement, string?> read)
    {
        // Only the four listed exception types are absorbed; any other exception from Get or the
        // reader propagates to the caller.
        try
        {
            return read(await client.Get(id, new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                ["fields"] = fields,
            }));
        }
        catch (Exception exception) when (exception is Meta.MetaApiException
                                            or HttpRequestException
                                            or InvalidOperationException
                                            or System.Collections.Generic.KeyNotFoundException)
        {
            // Logged at information level, since a missing picture only omits PictureUrl.
            _logger.LogInformation("[AdsManager] No picture for {Id}: {Message}", id, exception.Message);
            return null;
        }

    }

    /// <summary>
    /// Reads the first row of the data array. An empty array yields a default JsonElement whose
    /// ValueKind is Undefined, which the checks below treat as no row.
    /// </summary>
    private static async Task<System.Collections.Generic.Dictionary<string, object?>> InstagramQuota(Meta.MetaClient client, string igAccountId)
    {
        var row = Helpers.AdsManagerJson.Array(await client.Get(
                igAccountId + "/content_publishing_limit",
                new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
                {
                    ["fields"] = "quota_usage,config",
                }), "data")
            .FirstOrDefault();
        // With no row, no quota_usage or a non-integer value, Used is 0.
        var metaUsed = row.ValueKind == JsonValueKind.Object && row.TryGetProperty("quota_usage", out var usage) && usage.TryGetInt32(out var value)
            ? value
            : 0;
        // Total stays null unless config.quota_total is present as an integer, and a null Total
        // makes Remaining null too.
        var total = row.ValueKind == JsonValueKind.Object
                    && row.TryGetProperty("config", out var config)
                    && config.TryGetProperty("quota_total", out var totalElement)
                    && totalElement.TryGetInt32(out var totalValue)
            ? totalValue
            : (int?)null;
        // Remaining is clamped at zero: Used 10 of Total 25 gives 15, while Used 30 of 25 gives 0
        // rather than -5.
        return new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
        {
            ["Used"] = metaUsed,
            ["Total"] = total,
            ["Remaining"] = total is null ? null : System.Math.Max(0, (int)total - metaUsed),
        };
    }

    /// <summary>
    /// Validates every field before anything is written, so a rejected request leaves no row and no
    /// audit entry.
    /// </summary>
    public Task<APIResult> CreatePostDraft(object obj)
    {
        return Run("CreatePostDraft", async () =>
        {
            var input = Helpers.AdsManagerJson.Read<Models.SavePostModel>(obj) ?? new Models.SavePostModel();
            var project = await RequireProject(input.ProjectId);
            // The project is resolved before the drafting permission check, so an unknown project
            // fails first.
            await RequireDrafter();
            // Targets that normalize away to nothing are rejected the same way as targets that
            // were never given.
            var targets = NormalizeTargets(input.Targets);
            if (targets.Count == 0)
            {
                throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "Targets");
            }
            var postType = NormalizePostType(input.PostType);
            // Media ids are checked against the project before they are serialized into the row.
            var mediaIds = await CheckMediaIds(project, input.MediaIds);
            var publishAt = ParseTime(input.PublishAt, "PublishAt");
            // Overrides are normalized against the same processed message that is stored in
            // Message.
            var overrides = NormalizeOverrides(input.TextOverrides ?? new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal), PostText(input.Message));
            var fields = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
            {
                ["Project"] = project.Id,
                ["State"] = "DRAFT",
                ["Targets"] = string.Join(",", targets),
                ["PostType"] = postType,
                ["Message"] = PostText(input.Message),
                ["Link"] = Blank(input.Link),
                ["MediaIds"] = Helpers.AdsManagerJson.Serialize(mediaIds),
                ["PublishAt"] = publishAt,
                ["Attempts"] = 0,
            };
            // TextOverrides is written only when non-empty, so a post without overrides never sets
            // that column.
            if (overrides.Count > 0)
            {
                fields["TextOverrides"] = Helpers.AdsManagerJson.Serialize(overrides);
            }
            // Insert returns the new id, and the audit records the move from no state to DRAFT.
            var id = await Insert("OBROVIK_APP_ADS_MANAGER_POSTS", fields, project.UserId);
            await Audit(project.Id, id, "CREATE", null, "DRAFT", null, project.UserId, null);
            // Re-reading the row makes the response show what was stored; First throws if the row
            // cannot be found.
            var row = (await Query("OBROVIK_APP_ADS_MANAGER_POSTS", [Eq("Id", id)])).First();
            return SuccessCodes.Get().AdsManagerApp().POST_SAVED.GetAPIResult(await PostView(project, row, null, false, true), null, "");
        });
    }

    /// <summary>
    /// A null field in the input means leave it unchanged, so only supplied fields end up in
    /// changes.
    /// </summary>
    public Task<APIResult> UpdatePostDraft(object obj)
    {
        return Run("UpdatePostDraft", async () =>
        {
            var input = Helpers.AdsManagerJson.Read<Models.SavePostModel>(obj) ?? new Models.SavePostModel();
            var project = await RequireProject(input.ProjectId);
            await RequireDrafter();
            var row = await RequirePost(project, input.PostId);
            var state = PostState(row);
            // Posts in states outside Editable are rejected before any change is built.
            if (!Constants.PostStates.Editable.Contains(state))
            {
                throw Fail(ErrorCodes.Get().AdsManagerApp().POST_NOT_EDITABLE, state);
            }
            var changes = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal);
            if (input.Targets is not null)
            {
                var targets = NormalizeTargets(input.Targets);
                if (targets.Count == 0)
                {
                    throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "Targets");
                }
                changes["Targets"] = string.Join(",", targets);
            }
            if (input.PostType is not null)
            {
                changes["PostType"] = NormalizePostType(input.PostType);
            }
            if (input.Message is not null)
            {
                changes["Message"] = PostText(input.Message);
            }
            // Overrides are renormalized when either the overrides or the message change, because
            // normalization depends on the message. With only a new message, the stored overrides
            // are run through again.
            if (input.TextOverrides is not null || input.Message is not null)
            {
                var message = input.Message is null ? Text(row, "Message") : PostText(input.Message);
                var stored = TextOverridesOf(row);
                var requested = input.TextOverrides ?? stored.ToDictionary(pair => pair.Key, pair => pair.Value);
                var normalized = NormalizeOverrides(requested, message);
                // The column is rewritten only when the result differs from what is stored; stored
                // {IG:"x"} and normalized {IG:"x"} produce no change.
                if (normalized.Count != stored.Count
                    || normalized.Any(pair => !stored.TryGetValue(pair.Key, out var existing) || existing != pair.Value))
                {
                    changes["TextOverrides"] = Helpers.AdsManagerJson.Serialize(normalized);
                }
            }
            if (input.Link is not null)
            {
                changes["Link"] = Blank(input.Link);
            }
            if (input.MediaIds is not null)
            {
                changes["MediaIds"] = Helpers.AdsManagerJson.Serialize(await CheckMediaIds(project, input.MediaIds));
            }
            // ClearPublishAt takes precedence, so a PublishAt sent alongside it is ignored.
            if (input.ClearPublishAt == true)
            {
                changes["PublishAt"] = null;
            }
            else if (input.PublishAt is not null)
            {
                changes["PublishAt"] = ParseTime(input.PublishAt, "PublishAt");
            }
            // Any edit to a non-DRAFT post returns it to DRAFT and clears the hash and approval
            // fields, so an earlier approval never covers changed content.
            if (state != "DRAFT")
            {
                changes["State"] = "DRAFT";
                changes["ContentHash"] = null;
                changes["ApprovedBy"] = null;
                changes["ApprovedAt"] = null;
            }
            // Update runs even when changes is empty, and the audit entry below is written either
            // way.
            await Update("OBROVIK_APP_ADS_MANAGER_POSTS", RowId(row), changes);
            await Audit(project.Id, RowId(row), "UPDATE", state, "DRAFT", null, project.UserId, null);
            // Re-read through RequirePost so the response reflects the stored row after the
            // update.
            var refreshed = await RequirePost(project, input.PostId);
            return SuccessCodes.Get().AdsManagerApp().POST_SAVED.GetAPIResult(await PostView(project, refreshed, null, false, true), null, "");
        });
    }

    // Validates a post against the stored configuration and reports what a publish would do, without calling Meta.
    public Task<APIResult> PreviewPost(object obj)
    {
        return Run("PreviewPost", async () =>
        {
            var request = Helpers.AdsManagerJson.Read<Models.PostIdModel>(obj) ?? new Models.PostIdModel();
            var project = await RequireProject(request.ProjectId);
            var row = await RequirePost(project, request.PostId);
            var settings = ReadPostingSettings(project.Id);
            var targets = PostTargetsOf(row);
            // A post with no stored PostType is previewed as FEED.
            var postType = Text(row, "PostType") ?? "FEED";
            var mediaRows = await MediaRows(project, PostMediaIds(row));
            var check = CheckPost(settings, row, mediaRows);
            var publishAt = PublishAtOf(row);
            // The schedule is checked only when PublishAt is set, and always against the current
            // UTC time rather than a stored time.
            var scheduleProblem = publishAt is null ? null : PublishTimeProblem(settings, (System.DateTime)publishAt, System.DateTime.UtcNow);
            // Media views are built once and shared by every target's preview.
            var mediaViews = mediaRows.Select(media => (object)MediaView(media)).ToList();
            // Valid needs both the content check and the schedule. The schedule problem, when
            // present, is appended after the general issues.
            var preview = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
            {
                ["Valid"] = check.Valid && scheduleProblem is null,
                ["Issues"] = check.General.Concat(scheduleProblem is null ? [] : [scheduleProblem]).ToList(),
                ["ContentHash"] = ContentHash(row),
                ["PublishAt"] = publishAt,
                ["Targets"] = targets.Select(target => (object)new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                {
                    // Only a PAGE target shows the link. Account resolves to PageId for PAGE and
                    // to IgAccountId for every other target.
                    ["Target"] = target,
                    ["Ok"] = check.Target(target).Count == 0,
                    ["Issues"] = check.Target(target),
                    ["Preview"] = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                    {
                        ["PostType"] = postType,
                        ["Text"] = MessageFor(row, target),
                        ["OwnText"] = TextOverridesOf(row).ContainsKey(target),
                        ["Link"] = target == "PAGE" ? Text(row, "Link") : null,
                        ["Media"] = mediaViews,
                        ["Account"] = target == "PAGE" ? settings.PageId : settings.IgAccountId,
                    },
                }).ToList(),
            };
            return SuccessCodes.Get().AdsManagerApp().POST_PREVIEWED.GetAPIResult(preview, null, "");
        });
    }
}
