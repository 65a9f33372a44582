/*
 * Builds the posting side of the app: it checks whether a project's publish time, daily volume and
 * Meta connection allow posting, records each post action in an audit table, emails approvers, and
 * shapes post rows for the client. PublishTimeProblem and PostsOnDay both go through the project's
 * PostingSettings, so validation and counting use the same time-zone and quiet-hour rules.
 * PostView and GetPostingStatus read rows and settings and return plain dictionaries to the
 * caller. PostView can also include the entries that Audit writes. NotifyApprovers uses AppLink,
 * Excerpt and DisplayName to build an HTML email body from encoded values.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.MetaAds.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.MetaAds;

public partial class MetaAdsApp : TalteRexAppBase, IMetaAdsApp
{
    // --- Validation ------------------------------------------------------------------

    /// <summary>
    /// Why a publish time cannot be used, or null: the publish time cannot be in the
    /// past, is bounded in how far ahead it may be scheduled and must avoid the
    /// project's quiet hours.
    /// </summary>
    private static string PublishTimeProblem(PostingSettings settings, DateTime publishAt, DateTime now)
    {
        // A one-minute grace period accepts a time the user picked as "now" even after the request
        // took a moment. For example, with now at 09:59:30 less a minute, so now = 10:00:30, a
        // publishAt of 09:59:45 passes and 09:59:00 is rejected.
        if (publishAt < now.AddMinutes(-1))
        {
            return "The publish time has passed";
        }

        // The upper bound is measured from the current time, so the limit is a rolling window. The
        // message shows only the whole days of MaxScheduleAhead and drops any leftover hours.
        if (publishAt > now.Add(TalteRex.App.AdsManager.Constants.PostRules.MaxScheduleAhead))
        {
            return $"Posts can be scheduled at most {TalteRex.App.AdsManager.Constants.PostRules.MaxScheduleAhead.Days} days ahead";
        }

        // The rules are checked in order and only the first failure is returned. A time that is
        // both past and in quiet hours is reported as past.
        if (settings.InQuietHours(publishAt))
        {
            // The backslashes escape the colons so the custom format prints them literally.
            return $"The publish time falls in the project's quiet hours ({settings.QuietStart:HH\\:mm}-{settings.QuietEnd:HH\\:mm} {settings.TimeZoneName})";
        }

        return null;
    }

    /// <summary>
    /// Counts the project's posts whose state is in Counted and whose effective time falls on the
    /// same local day as publishAt, as settings.LocalDay defines it. exceptPostId leaves out the
    /// post being checked so it does not count against itself. GetPostingStatus passes Guid.Empty
    /// when no post should be excluded.
    /// </summary>
    private async Task<int> PostsOnDay(ProjectScope project, PostingSettings settings, DateTime publishAt, Guid exceptPostId)
    {
        var day = settings.LocalDay(publishAt);
        // All of the project's post rows are fetched and then filtered in memory, so the cost
        // grows with the project's total number of posts.
        var relevant = (await Query("OBROVIK_APP_META_ADS_POSTS", [InProject(project)]))
            .Where(row => RowId(row) != exceptPostId && AdsManager.Constants.PostStates.Counted.Contains(PostState(row)));

        // A published post counts on the day it actually went out; otherwise its scheduled time is
        // used. Rows with neither time are not counted. For example, a post scheduled for Tuesday
        // but published on Monday counts toward Monday.
        return relevant.Select(row => MetaAdsJson.ToDate(MetaAdsJson.Get(row, "PublishedAt")) ?? PublishAtOf(row))
            .Count(at => at.HasValue && settings.LocalDay(at.Value) == day);
    }

    /// <summary>Records what happened to a post. Failures are logged, never raised —
    /// an audit write must not undo an action that already happened.</summary>
    private async Task Audit(Guid projectId, Guid postId, string action, string before, string after, string hash = null, Guid actor = default, string? note = null)
    {
        // Before and After are stored as small JSON objects. PostView reads State, Source and Note
        // back out of them, so these property names must stay in step with that reader.
        try
        {
            // An empty actor is recorded as SYSTEM and no acting user is passed to Insert.
            // Otherwise the actor id goes into both the row and the call.
            await Insert("OBROVIK_APP_META_ADS_AUDIT_LOG", new Dictionary<string, object?>
            {
                ["Project"] = projectId,
                ["Actor"] = actor == Guid.Empty ? "SYSTEM" : actor.ToString(),
                ["Action"] = action,
                ["Entity"] = "POST",
                ["EntityId"] = postId.ToString(),
                ["Before"] = MetaAdsJson.Serialize(new { State = before }),
                ["After"] = MetaAdsJson.Serialize(new { State = after, ContentHash = hash, Source = RequestSource(), Note = note })
            }, actor == Guid.Empty ? null : actor);
        }
        catch (Exception exception)
        {
            // Only the exception message is logged. The caller carries on as if the write had
            // succeeded.
            _logger.LogError("[MetaAds] Audit of {Action} on post {Post} failed: {Message}", action, postId, exception.Message);
        }
    }

    // --- Approval workflow -----------------------------------------------------------

    /// <summary>A deep link to Ads Manager, derived from the request origin. Null when
    /// the server cannot tell what URL the user is on.</summary>
    private string? AppLink(string path)
    {
        // Null-conditional access lets this run without a current HTTP request, in which case it
        // returns null.
        var request = _contextAccessor?.HttpContext?.Request;
        var origin = request?.Headers["Origin"].FirstOrDefault();

        if (string.IsNullOrWhiteSpace(origin) && request != null && request.Host.HasValue)
        {
            origin = $"{request.Scheme}://{request.Host}";
        }

        // A trailing slash on the origin is trimmed so the joined path never contains a double
        // slash.
        return string.IsNullOrWhiteSpace(origin) ? null : origin.TrimEnd('/') + "/app/meta-ads/" + path;
    }

    /// <summary>
    /// Trims the text, cuts it to length characters and appends an ellipsis. For example, a
    /// 300-character message keeps its first 280 characters plus "…", giving 281. Null becomes an
    /// empty string.
    /// </summary>
    private static string Excerpt(string? text, int length = 280)
    {
        var raw = (text ?? "").Trim();
        return raw.Length > length ? raw[..length] + "…" : raw;
    }

    /// <summary>Tells the project's approvers there is something to look at.</summary>
    private async Task NotifyApprovers(ProjectScope project, PostingSettings settings, Dictionary<string, object?> post,
        string? note)
    {
        // With no approver addresses, nothing is sent and no warning is logged.
        if (settings.ApproverEmails.Count == 0)
        {
            return;
        }

        // The requester named in the email is project.UserId. When no display name can be found,
        // "Someone" is used.
        var users = await UsersByIds([project.UserId]);
        var who = DisplayName(users.GetValueOrDefault(project.UserId)) ?? "Someone";
        var link = AppLink("approvals");
        var publishAt = PublishAtOf(post);
        // Targets are joined with "and", so PAGE plus one other target reads "the Facebook Page
        // and Instagram". Any value other than PAGE is named Instagram.
        var targets = string.Join(" and ", PostTargetsOf(post).Select(TargetName));

        var body = new StringBuilder();
        body.Append($"<p>{WebUtility.HtmlEncode(who)} asked for approval of a post to {WebUtility.HtmlEncode(targets)} in <b>{WebUtility.HtmlEncode(project.Name)}</b>.</p>");
        // HtmlEncode first, THEN turn newlines into <br> — encoding afterwards
        // would destroy the break tags.
        body.Append($"<blockquote>{WebUtility.HtmlEncode(Excerpt(Text(post, "Message"))).Replace("\n", "<br>")}</blockquote>");
        // The publish time is printed in UTC with the invariant culture, not in the project's time
        // zone. A missing time means the post goes out once it is approved.
        body.Append($"<p>Publish time: {(publishAt.HasValue ? publishAt.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC" : "as soon as it is approved")}</p>");

        if (!string.IsNullOrWhiteSpace(note))
        {
            body.Append($"<p>Note: {WebUtility.HtmlEncode(note)}</p>");
        }

        if (link != null)
        {
            // The link is HTML-encoded as well because it may come from the Origin header and sits
            // inside an attribute.
            body.Append($"<p><a href=\"{WebUtility.HtmlEncode(link)}\">Review it in Ads Manager</a></p>");
        }

        // A failed send is only logged as a warning; the approval request itself stands.
        if (!await TrySendEmail(settings.ApproverEmails, "Post waiting for approval — " + project.Name, body.ToString()))
        {
            _logger.LogWarning("[MetaAds] Approval request email for post {Post} was not sent.", RowId(post));
        }
    }

    private static string TargetName(string target) => target == "PAGE" ? "the Facebook Page" : "Instagram";

    /// <summary>
    /// Prefers a non-empty full name, then the username, then the email. The result may still be
    /// null, and callers then fall back to the id, "Someone" or "System".
    /// </summary>
    private static string DisplayName(Dictionary<string, object?> user) =>
        user?["Fullname"] as string is { Length: > 0 } fullname
            ? fullname
            : user?["Username"] as string ?? user?["Email"] as string;

    /// <summary>The client shape of a post: its media and readable status names.</summary>
    private async Task<Dictionary<string, object?>> PostView(ProjectScope project, Dictionary<string, object?> row,
        Dictionary<Guid, Dictionary<string, object?>> users = null, bool includeHistory = false)
    {
        // Media rows are loaded for the ids stored on the post and shaped through MediaView.
        var media = await MediaRows(project, PostMediaIds(row));
        // When no user map is passed, the five user fields of this row are looked up in one call.
        // Missing or unparseable ids become Guid.Empty. A caller rendering many posts can pass a
        // shared map to avoid one lookup per post.
        users ??= await UsersByIds(new[] { "RequestedBy", "ApprovedBy", "RejectedBy", "CancelledBy", "CreatedBy" }.Select(field => MetaAdsJson.ToGuid(Text(row, field)) ?? Guid.Empty));

        // Returns null when the field holds no id, the display name when the user is known, and
        // otherwise the raw id text.
        string UserName(string field)
        {
            var id = MetaAdsJson.ToGuid(Text(row, field));
            return id.HasValue ? DisplayName(users.GetValueOrDefault(id.Value)) ?? id.ToString() : null;
        }

        var delivery = ReadDelivery(row);

        var view = new Dictionary<string, object?>
        {
            ["Id"] = RowId(row),
            ["State"] = PostState(row),
            ["Targets"] = PostTargetsOf(row),
            ["PostType"] = Text(row, "PostType") ?? "FEED",
            ["Message"] = Text(row, "Message"),
            ["Link"] = Text(row, "Link"),
            ["Media"] = media.Select(MediaView).ToList(),
            ["PublishAt"] = PublishAtOf(row),
            ["ContentHash"] = Text(row, "ContentHash"),
            ["CreatedBy"] = UserName("CreatedBy"),
            ["CreatedOn"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "CreatedOn")),
            ["RequestedBy"] = UserName("RequestedBy"),
            ["RequestedAt"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "RequestedAt")),
            ["RequestNote"] = Text(row, "RequestNote"),
            ["ApprovedBy"] = UserName("ApprovedBy"),
            ["ApprovedAt"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "ApprovedAt")),
            ["RejectedBy"] = UserName("RejectedBy"),
            ["RejectedAt"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "RejectedAt")),
            ["RejectionReason"] = Text(row, "RejectionReason"),
            ["CancelledBy"] = UserName("CancelledBy"),
            ["CancelledAt"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "CancelledAt")),
            ["FailureReason"] = Text(row, "FailureReason"),
            ["Attempts"] = MetaAdsJson.ToInt(MetaAdsJson.Get(row, "Attempts")),
            ["PublishedAt"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "PublishedAt")),
            // Per-target delivery: which target made it, where, and why the other did
            // not — the "Instagram failed, Facebook succeeded" case.
            ["Delivery"] = delivery.ToDictionary(pair => pair.Key, pair => (object?)new Dictionary<string, object>
            {
                // Each target's delivery record is flattened to Status, MetaPostId, Permalink and
                // Error for the client.
                ["Status"] = pair.Value.Status,
                ["MetaPostId"] = pair.Value.PostId,
                ["Permalink"] = pair.Value.Permalink,
                ["Error"] = pair.Value.Error
            })
        };

        // History is loaded only when requested because it costs an extra query and a user lookup.
        if (includeHistory)
        {
            // Entries are matched by entity type and post id string, the same way Audit writes
            // them, and are sorted oldest first by CreatedOn.
            var audit = (await Query("OBROVIK_APP_META_ADS_AUDIT_LOG", [
                    Eq("Entity", "POST"),
                    Eq("EntityId", RowId(row).ToString())
                ]))
                .OrderBy(entry => MetaAdsJson.ToDate(MetaAdsJson.Get(entry, "CreatedOn"))).ToList();

            var actors = await UsersByIds(audit.Select(entry => MetaAdsJson.ToGuid(Text(entry, "Actor")) ?? Guid.Empty));

            view["History"] = audit.Select(entry =>
            {
                // A Before or After value that is not a JSON object yields null fields instead of
                // an error.
                var before = MetaAdsJson.ToElement(MetaAdsJson.Get(entry, "Before"));
                var after = MetaAdsJson.ToElement(MetaAdsJson.Get(entry, "After"));
                // An actor that does not parse as a Guid, such as the SYSTEM marker written by
                // Audit, is shown as System.
                var actor = MetaAdsJson.ToGuid(Text(entry, "Actor"));

                return new Dictionary<string, object?>
                {
                    ["At"] = MetaAdsJson.ToDate(MetaAdsJson.Get(entry, "CreatedOn")),
                    ["Action"] = Text(entry, "Action"),
                    ["By"] = actor.HasValue ? DisplayName(actors.GetValueOrDefault(actor.Value)) ?? actor.ToString() : "System",
                    ["From"] = before.ValueKind == JsonValueKind.Object ? MetaAdsJson.Prop(before, "State") : null,
                    ["To"] = after.ValueKind == JsonValueKind.Object ? MetaAdsJson.Prop(after, "State") : null,
                    ["Source"] = after.ValueKind == JsonValueKind.Object ? MetaAdsJson.Prop(after, "Source") : null,
                    ["Note"] = after.ValueKind == JsonValueKind.Object ? MetaAdsJson.Prop(after, "Note") : null
                };
            }).ToList();
        }

        return view;
    }

    public Task<APIResult> GetPostingStatus(object obj) => Run(nameof(GetPostingStatus), async () =>
    {
        // A body that cannot be read falls back to an empty model, and the project check is left
        // to RequireProject.
        var data = MetaAdsJson.Read<ProjectIdModel>(obj) ?? new ProjectIdModel();
        // manage is false, so the caller does not have to be a project manager to load the
        // status.
        var project = await RequireProject(data.ProjectId, manage: false);
        var settings = ReadPostingSettings(project.Id);

        var credentials = BuildCredentials(ReadProjectSettings(project.Id));
        // Missing lists the required credential fields that are not set. Any entry stops the Meta
        // checks below.
        var missing = credentials.Missing(Constants.MetaAdsProjectFields.RequiredForMeta);
        // The current time is taken once so that PostsToday and CheckedAt refer to the same
        // instant.
        var now = DateTime.UtcNow;

        var status = new Dictionary<string, object?>
        {
            ["Configured"] = missing.Count == 0,
            ["Missing"] = missing,

            // What THIS caller may do — the page gates its controls on these instead of
            // offering buttons that the server then rejects.
            ["Caller"] = new Dictionary<string, object?>
            {
                ["CanDraft"] = await IsPolicyAllowed(DraftPostsAction),
                ["CanApprove"] = await IsPolicyAllowed(ApprovePostsAction),
                ["IsManager"] = await IsProjectManager()
            },

            ["Limits"] = new Dictionary<string, object?>
            {
                ["MaxPostsPerDay"] = settings.MaxPostsPerDay,
                ["PostsToday"] = await PostsOnDay(project, settings, now, Guid.Empty),
                ["AllowedTargets"] = settings.AllowedTargets,
                ["QuietHours"] = settings.QuietStart == null ? null : $"{settings.QuietStart:HH\\:mm}-{settings.QuietEnd:HH\\:mm}",
                ["Timezone"] = settings.TimeZoneName,
                ["AllowSelfApproval"] = settings.AllowSelfApproval,
                ["ApproverEmailsSet"] = settings.ApproverEmails.Count > 0
            },

            ["Storage"] = new Dictionary<string, object?>
            {
                ["Available"] = _componentContext.IsProviderAvailable(TalteRexProviderType.Object_Storage)
            },

            ["Page"] = new Dictionary<string, object?>
            {
                ["Configured"] = settings.PageId.Length > 0,
                ["Id"] = NullIfEmpty(settings.PageId)
            },
            ["Instagram"] = new Dictionary<string, object?>
            {
                ["Configured"] = settings.IgAccountId.Length > 0,
                ["Id"] = NullIfEmpty(settings.IgAccountId)
            },
            ["CheckedAt"] = now
        };

        // Without credentials the method returns early with Ready set to false and no Token, Page
        // or Instagram checks, because no client can be built.
        if (missing.Count > 0)
        {
            status["Ready"] = false;
            return SuccessCodes.Get().MetaAdsApp().POSTING_STATUS_LOADED.GetAPIResult(status);
        }

        var client = new MetaClient(_componentContext.Http, credentials, _logger);

        // Check wraps each remote call. The readiness test below reads an Ok flag from its result
        // alongside the fields the lambda returns.
        var token = await Check(async () =>
        {
            var response = await client.DebugToken();
            // The token response may carry its fields under data or at the top level, and both
            // shapes are handled.
            var payload = response.TryGetProperty("data", out var inner) ? inner : response;
            // MissingScopes lists each PostingScopes entry that is absent from the granted scopes.
            // Any entry makes the token not ready.
            var scopes = MetaAdsJson.Array(payload, "scopes").Select(scope => scope.GetString() ?? "").ToList();

            return new Dictionary<string, object?>
            {
                ["Valid"] = payload.TryGetProperty("is_valid", out var valid) && valid.ValueKind == JsonValueKind.True,
                ["Scopes"] = scopes,
                ["MissingScopes"] = PostingScopes.Where(scope => !scopes.Contains(scope)).ToList()
            };
        });
        status["Token"] = token;

        if (settings.PageId.Length > 0)
        {
            var pageStatus = await Check(async () =>
            {
                // The Page can publish only when the response includes a Page access token for
                // these credentials.
                var page = await client.Get(settings.PageId, new() { ["fields"] = "name,link,access_token" });

                return new Dictionary<string, object?>
                {
                    ["Name"] = MetaAdsJson.Prop(page, "name"),
                    ["Link"] = MetaAdsJson.Prop(page, "link"),
                    ["CanPublish"] = !string.IsNullOrWhiteSpace(MetaAdsJson.Prop(page, "access_token"))
                };
            });
            // Configured and Id are set after Check returns, so they are present even when the
            // remote call fails.
            pageStatus["Configured"] = true;
            pageStatus["Id"] = settings.PageId;
            status["Page"] = pageStatus;
        }

        if (settings.IgAccountId.Length > 0)
        {
            var instagramStatus = await Check(async () =>
            {
                var account = await client.Get(settings.IgAccountId, new() { ["fields"] = "username,name" });

                return new Dictionary<string, object?>
                {
                    ["Username"] = MetaAdsJson.Prop(account, "username"),
                    ["Name"] = MetaAdsJson.Prop(account, "name"),
                    ["Quota"] = await InstagramQuota(client, settings.IgAccountId)
                };
            });
            instagramStatus["Configured"] = true;
            instagramStatus["Id"] = settings.IgAccountId;
            status["Instagram"] = instagramStatus;
        }

        var tokenReady = token.GetValueOrDefault("Ok") is true && token.GetValueOrDefault("Valid") is true
                         && token.GetValueOrDefault("MissingScopes") is List<string> { Count: 0 };
        // A Page or Instagram account that is not configured does not block readiness. A
        // configured Page needs a successful check and a publishing token, while a configured
        // Instagram account needs only a successful check.
        var pageReady = status["Page"] is Dictionary<string, object?> pageResult
                        && (pageResult.GetValueOrDefault("Configured") is not true
                            || pageResult.GetValueOrDefault("Ok") is true && pageResult.GetValueOrDefault("CanPublish") is true);
        var instagramReady = status["Instagram"] is Dictionary<string, object?> instagramResult
                             && (instagramResult.GetValueOrDefault("Configured") is not true
                                 || instagramResult.GetValueOrDefault("Ok") is true);

        // Ready also needs at least one configured target and available storage. For example, a
        // valid token with a working Page but no storage provider still reports false.
        status["Ready"] = tokenReady && pageReady && instagramReady
                          && (settings.PageId.Length > 0 || settings.IgAccountId.Length > 0)
                          && (status["Storage"] as Dictionary<string, object?>)?["Available"] is true;

        // LastUsage is read from the MetaClient type rather than from this client instance.
        status["Usage"] = MetaClient.LastUsage;
        return SuccessCodes.Get().MetaAdsApp().POSTING_STATUS_LOADED.GetAPIResult(status);
    });

    private static string NullIfEmpty(string value) => value.Length == 0 ? null : value;
}
