/*
 * Validates, audits, announces and renders a project's social posts. CheckMediaIds resolves
 * requested media ids against the project's media rows. CheckPost gathers general and per-target
 * problems into a PostCheck, and ThrowIfInvalid turns those problems into a single error code.
 * PublishTimeProblem and PostsOnDay judge a scheduled time. Audit writes state changes to the
 * audit log table, NotifyApprovers builds an HTML approval email from AppLink and Excerpt, and
 * PostView joins a post row with its media, actors, delivery and optional history into one
 * dictionary.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp
    : TalteRexAppBase, IAdsManagerApp
{
    /// <summary>
    /// The project media that a post may be built from, in their chosen order.
    /// Checks every id up front so a stale or foreign id names itself instead of
    /// aborting the whole gallery mid-post — and instead of surfacing as a bare 500.
    /// </summary>
    private async Task<List<Guid>> CheckMediaIds(ProjectScope project, IEnumerable<string> mediaIds)
    {
        var ids = new List<Guid>();
        // A null sequence is treated as empty. The first string that is not a GUID stops the loop
        // and is reported under the media-not-found code, with an empty string in place of null.
        foreach (var raw in mediaIds ?? [])
        {
            if (!Guid.TryParse(raw, out var id))
            {
                throw Fail(ErrorCodes.Get().AdsManagerApp().MEDIA_NOT_FOUND, raw ?? "");
            }
            ids.Add(id);
        }
        // No ids means no lookup is needed, and an empty list is a valid answer.
        if (ids.Count == 0)
        {
            return ids;
        }
        // One query covers all ids. Comparing the returned row ids against the requested ones
        // finds the first requested id the project does not have, and that id is named in the
        // error.
        var rows = await MediaRows(project, ids);
        var known = rows.Select(RowId).ToHashSet();
        var missing = ids.FirstOrDefault(id => !known.Contains(id));
        if (missing != Guid.Empty)
        {
            throw Fail(ErrorCodes.Get().AdsManagerApp().MEDIA_NOT_FOUND, missing.ToString());
        }
        return ids;
    }

    // ---- Validation --------------------------------------------------

    private PostCheck CheckPost(
        PostingSettings settings,
        Dictionary<string, object?> row,
        List<Dictionary<string, object?>> media)
    {
        // Row-based overload. It reads targets, type, message, link and overrides off a stored
        // post and treats a missing PostType as FEED.
        return CheckPost(settings, PostTargetsOf(row), Text(row, "PostType") ?? "FEED",
            Text(row, "Message"), Text(row, "Link"), media, TextOverridesOf(row));
    }

    /// <param name="overrides">Per-target message, keyed by target</param>
    private PostCheck CheckPost(
        PostingSettings settings,
        List<string> targets,
        string postType,
        string? shared,
        string? link,
        List<Dictionary<string, object?>> media,
        IReadOnlyDictionary<string, string>? overrides = null)
    {
        // Problems are collected rather than thrown, so one call reports every issue, both general
        // and per target.
        var check = new PostCheck();

        // "Something to say" — a target is worded with its own message, so a
        // caption, a hashtag rule, a mention rule or a character ceiling is one
        // judged against that message, not against the shared alert text nothing
        // is posted as.
        bool HasText(string target) => !string.IsNullOrWhiteSpace(new TargetValues { overrides = overrides, shared = shared }.ValueFor(target));

        // With no targets only the shared text counts. Otherwise any target whose own wording is
        // non-blank is enough. This flag only matters to the empty-feed check below.
        bool HasSomething = targets.Count == 0 ? !string.IsNullOrWhiteSpace(shared) : targets.Any(HasText);

        if (targets.Count == 0)
        {
            check.General.Add("Choose at least one target (PAGE, INSTAGRAM)");
        }

        if (!string.IsNullOrWhiteSpace(link) &&
            (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) ||
             (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)))
        {
            check.General.Add("The link must be a full http(s) address");
        }

        var videoCount = media.Count(row => Text(row, "Kind") == "VIDEO");

        // Post types other than FEED, CAROUSEL and REEL add no general problem here; only the
        // per-target checks apply to them.
        switch (postType)
        {
            case "FEED":
                if (media.Count > 1)
                {
                    check.General.Add("A feed post has at most one image or video; use CAROUSEL for more");
                }
                else if (media.Count == 0 && !HasSomething && string.IsNullOrWhiteSpace(link))
                {
                    check.General.Add("The post is empty: add text, a link or media");
                }
                break;
            case "CAROUSEL":
                if (media.Count is < PostRules.CarouselMin or > PostRules.CarouselMax)
                {
                    check.General.Add("A carousel needs 2 to 10 media files");
                }
                break;
            case "REEL":
                if (media.Count != 1 || videoCount != 1)
                {
                    check.General.Add("A reel needs exactly one video");
                }
                break;
        }

        foreach (var target in targets)
        {
            // Problems are filed under the target they belong to, and the wording checked is that
            // target's own message, not the shared text.
            var problems = check.Target(target);
            var message = new TargetValues { overrides = overrides, shared = shared }.ValueFor(target);

            if (!settings.AllowedTargets.Contains(target))
            {
                problems.Add("This project does not allow posting here");
                // A disallowed or unconnected target sets TargetNotAllowed, which ThrowIfInvalid
                // ranks above every other error code.
                check.TargetNotAllowed = true;
            }
            if (!settings.IsConnected(target))
            {
                // Any target other than PAGE gets the Instagram wording.
                problems.Add(target == "PAGE" ? "No Facebook Page is set on the project" : "No Instagram account is set on the project");
                check.TargetNotAllowed = true;
            }

            if (target == "INSTAGRAM")
            {
                if (media.Count == 0)
                {
                    problems.Add("Instagram posts need an image or video");
                }

                if (postType == "FEED" && videoCount > 0)
                {
                    problems.Add("Media: Instagram publishes single videos as reels; use REEL");
                }
                if ((message ?? "").Length > PostRules.InstagramCaptionMax)
                {
                    problems.Add("Instagram captions are at most 2200 characters");
                }
                // Every '#' character counts, not only those that start a tag, so "C# #dev" counts
                // as two.
                if ((message ?? "").Count(c => c == '#') > PostRules.InstagramHashtagsMax)
                {
                    problems.Add("Instagram allows at most 30 hashtags");
                }
                if (Regex.Matches(message ?? "", @"(?<![\w@])@[\w.]+").Count > PostRules.InstagramMentionsMax)
                {
                    problems.Add("Instagram allows at most 20 @mentions");
                }
                if (!string.IsNullOrWhiteSpace(link))
                {
                    problems.Add("Instagram does not show links in posts; remove the link or post to the Page only");
                }
            }
            else
            {
                if ((message ?? "").Length > PostRules.FacebookMessageMax)
                {
                    problems.Add("Facebook posts are at most 63206 characters");
                }

                if (postType == "CAROUSEL" && videoCount > 0)
                {
                    problems.Add("Media: Facebook multi-photo posts take images only");
                }
            }

            // Every media file is checked against every target. Each issue is prefixed with
            // "Media:" and the file name, so the same file can report different issues for PAGE
            // and INSTAGRAM.
            foreach (var row in media)
            {
                foreach (var issue in MediaIssues(
                             target,
                             Text(row, "Kind") ?? "",
                             Text(row, "Format") ?? "",
                             NullableInt(row, "Width"),
                             NullableInt(row, "Height"),
                             AdsManagerJson.ToLong(AdsManagerJson.Get(row, "SizeBytes"), 0)))
                {
                    problems.Add($"Media: {Text(row, "FileName")}: {issue}");
                }
            }
        }

        return check;
    }

    private void ThrowIfInvalid(PostCheck check)
    {
        if (check.Valid)
        {
            return;
        }

        // Only one code is thrown. TargetNotAllowed wins first, then the media-only case, and
        // anything else becomes POST_NOT_VALID. The summary carries all collected problems.
        var code = check.TargetNotAllowed
            ? ErrorCodes.Get().AdsManagerApp().TARGET_NOT_ALLOWED
            : check.MediaOnly
                ? ErrorCodes.Get().AdsManagerApp().MEDIA_INVALID_FOR_TARGET
                : ErrorCodes.Get().AdsManagerApp().POST_NOT_VALID;
        throw Fail(code, check.Summary());
    }

    private static string? PublishTimeProblem(PostingSettings settings, DateTime publishAt, DateTime now)
    {
        // A one-minute grace allows for clock skew and form submission time. With now at 12:00,
        // 11:59:30 is accepted and 11:58 is rejected as passed.
        if (publishAt < now.AddMinutes(-1))
        {
            return "The publish time has passed";
        }

        if (publishAt > now.Add(PostRules.MaxScheduleAhead))
        {
            return $"Posts can be scheduled at most {PostRules.MaxScheduleAhead.Days} days ahead";
        }

        // Quiet hours are judged by PostingSettings. The message shows the window in the project's
        // time zone as HH:mm.
        if (settings.InQuietHours(publishAt))
        {
            return $"The publish time falls in the project's quiet hours ({settings.QuietStart:HH\\:mm}-{settings.QuietEnd:HH\\:mm} {settings.TimeZoneName})";
        }

        return null;
    }

    private async Task<int> PostsOnDay(ProjectScope project, PostingSettings settings, DateTime publishAt, Guid exceptPostId)
    {
        // The day is the project's local calendar day, not the UTC date, so two posts on either
        // side of UTC midnight can still share a day.
        var day = settings.LocalDay(publishAt);
        var rows = await Query("OBROVIK_APP_ADS_MANAGER_POSTS", [InProject(project)]);
        // Every project post is loaded and filtered in memory. The post being edited is left out
        // so it never counts against itself, and only states in PostStates.Counted count. The
        // actual PublishedAt time is preferred over the scheduled time, and posts with neither are
        // skipped.
        return rows
            .Where(row => RowId(row) != exceptPostId && PostStates.Counted.Contains(PostState(row)))
            .Select(row => AdsManagerJson.ToDate(AdsManagerJson.Get(row, "PublishedAt")) ?? PublishAtOf(row))
            .Count(at => at is not null && settings.LocalDay(at.Value) == day);
    }

    // ---- Audit log ---------------------------------------------------

    /// <summary>
    /// Records what changed, who changed it and from where. Audit writing never
    /// fails the action it is recording.
    /// </summary>
    private async Task Audit(
        Guid projectId,
        Guid postId,
        string action,
        string? before,
        string? after,
        string? hash,
        Guid actor = default,
        string? note = null)
    {
        // Audit writing never fails the action it records: any error is logged and dropped.
        try
        {
            // An empty actor is stored as "SYSTEM" and no acting user is passed to Insert. After
            // also records the content hash, the request source and the note, which PostView reads
            // back as history.
            await Insert("OBROVIK_APP_ADS_MANAGER_AUDIT_LOG", new Dictionary<string, object?>
            {
                ["Project"] = projectId,
                ["Actor"] = actor == Guid.Empty ? "SYSTEM" : actor.ToString(),
                ["Action"] = action,
                ["Entity"] = "POST",
                ["EntityId"] = postId.ToString(),
                ["Before"] = AdsManagerJson.Serialize(new { State = before }),
                ["After"] = AdsManagerJson.Serialize(new { State = after, ContentHash = hash, Source = RequestSource(), Note = note })
            }, actor == Guid.Empty ? null : actor);
        }
        catch (Exception ex)
        {
            _logger.LogError("[AdsManager] Audit of {Action} on post {Post} failed: {Message}", action, postId, ex.Message);
        }
    }

    // ---- Emails ------------------------------------------------------

    /// <summary>
    /// Link into the Ads Manager app for an email. Anchored to the request's Origin when
    /// the host lists it in OBROVIK_CORS_ALLOWED_ORIGINS, else to the first listed origin:
    /// the approvers follow it from their own phone, so it never points at a site the
    /// requester chose, and a host-relative link only means something on a server that
    /// happens to front this app.
    /// </summary>
    private string? AppLink(string path)
    {
        // The variable holds a comma-separated list. Blanks are trimmed and empty entries are
        // removed, so an unset variable gives no origins and the method returns null.
        var allowed = (Environment.GetEnvironmentVariable("OBROVIK_CORS_ALLOWED_ORIGINS") ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var origin = _contextAccessor?.HttpContext?.Request?.Headers.Origin.FirstOrDefault();
        var home = allowed.FirstOrDefault(a => string.Equals(a, origin, StringComparison.OrdinalIgnoreCase)) ?? allowed.FirstOrDefault();

        return string.IsNullOrWhiteSpace(home) ? null : $"{home.TrimEnd('/')}/app/ads-manager/{path}";
    }

    private static string Excerpt(string? text, int length = 280)
    {
        var cleaned = (text ?? "").Trim();

        // Text up to the limit is returned trimmed and whole. Longer text is cut at the limit and
        // given an ellipsis, so 300 characters become the first 280 plus "…".
        return cleaned.Length <= length ? cleaned : cleaned[..length] + "…";
    }

    /// <summary>Emails everyone on the approver list that a post is waiting for them</summary>
    private async Task NotifyApprovers(ProjectScope project, PostingSettings settings, Dictionary<string, object?> post, string? note)
    {
        // Without approvers nothing is looked up or sent.
        if (settings.ApproverEmails.Count == 0)
        {
            return;
        }

        // The requester's name falls back from full name to username to email, and finally to
        // "Someone".
        var requester = DisplayName((await UsersByIds([project.UserId])).GetValueOrDefault(project.UserId)) ?? "Someone";
        var link = AppLink("approvals");

        var publishAt = PublishAtOf(post);
        // The time is shown in UTC with invariant formatting, for example "2030-01-31 09:05 UTC".
        var when = publishAt is null
            ? "as soon as it is approved"
            : publishAt.Value.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC";
        var overrides = TextOverridesOf(post);
        var targets = PostTargetsOf(post);

        var body = new StringBuilder();
        body.Append($"<p>{WebUtility.HtmlEncode(requester)} asked for approval of a post to {WebUtility.HtmlEncode(string.Join(" and ", targets.Select(TargetName)))} in <b>{WebUtility.HtmlEncode(project.Name)}</b>.</p>");
        // Per-target blocks are written only when at least one target has its own wording.
        // Otherwise the single shared message is quoted once.
        if (targets.Any(overrides.ContainsKey))
        {
            foreach (var target in targets)
            {
                body.Append($"<p><b>{WebUtility.HtmlEncode(TargetLabel(target))}</b></p>");
                // The text is HTML-encoded before newlines are turned into <br>, so only those
                // line breaks become markup.
                body.Append($"<blockquote>{WebUtility.HtmlEncode(Excerpt(MessageFor(post, target))).Replace("\n", "<br>")}</blockquote>");
            }
        }
        else
        {
            body.Append($"<blockquote>{WebUtility.HtmlEncode(Excerpt(Text(post, "Message"))).Replace("\n", "<br>")}</blockquote>");
        }

        body.Append($"<p>Publish time: {when}</p>");
        if (!string.IsNullOrWhiteSpace(note))
        {
            body.Append($"<p>Note: {WebUtility.HtmlEncode(note)}</p>");
        }
        if (link is not null)
        {
            body.Append($"<p><a href=\"{WebUtility.HtmlEncode(link)}\">Review it in Ads Manager</a></p>");
        }

        // A failed send is only logged, so the approval request itself still stands.
        if (!await TrySendEmail(settings.ApproverEmails, $"Post waiting for approval — {project.Name}", body.ToString()))
        {
            _logger.LogWarning("[AdsManager] Approval request email for post {Post} was not sent.", RowId(post));
        }
    }
    // ---- Views -------------------------------------------------------

    private static string TargetName(string target) => target == "PAGE" ? "the Facebook Page" : "Instagram";

    /// <summary>The delivery target in its shortest, most human form.</summary>
    private static string TargetLabel(string target) => target == "PAGE" ? "Facebook" : "Instagram";

    /// <summary>
    /// A non-empty full name is preferred. Otherwise the username is used, then the email, and a
    /// null user gives null.
    /// </summary>
    private static string? DisplayName(Dictionary<string, object?>? user) =>
        user is null ? null : user["Fullname"] as string is { Length: > 0 } name ? name : user["Username"] as string ?? user["Email"] as string;

    /// <summary>A target that never had to take publish as yet is not a failure.</summary>
    private static string ShownDeliveryStatus(string postState, string status) => (postState, status) switch
    {
        ("CANCELLED", "PENDING") => "CANCELLED",
        ("REJECTED" or "EXPIRED", "PENDING") => "NOT_SENT",
        _ => status
    };

    private async Task<Dictionary<string, object?>> PostView(
        ProjectScope project,
        Dictionary<string, object?> row,
        Dictionary<Guid, Dictionary<string, object?>>? users = null,
        bool includeHistory = false,
        bool withLinks = false)
    {
        var media = await MediaRows(project, PostMediaIds(row));
        // When no user map is given, the five actor columns are resolved in one lookup. Columns
        // that are empty or not GUIDs become Guid.Empty.
        users ??= await UsersByIds(new[] { "RequestedBy", "ApprovedBy", "RejectedBy", "CancelledBy", "CreatedBy" }
            .Select(name => AdsManagerJson.ToGuid(Text(row, name)) ?? Guid.Empty));
        var delivery = ReadDelivery(row);
        var rowView = new PostRowView { row = row, users = users };
        // A local helper that resolves an actor column through PostRowView and the user map.
        Dictionary<string, object?>? Actor(string column) => rowView.UserOf(column);

        var view = new Dictionary<string, object?>
        {
            ["Id"] = RowId(row),
            ["State"] = PostState(row),
            ["Targets"] = PostTargetsOf(row),
            ["PostType"] = Text(row, "PostType") ?? "FEED",
            ["Message"] = Text(row, "Message"),
            ["TextOverrides"] = TextOverridesOf(row),
            ["Link"] = Text(row, "Link"),
            ["Media"] = withLinks
                ? await MediaViewsWithLinks(media)
                : media.Select(MediaView).ToList(),
            ["PublishAt"] = PublishAtOf(row),
            ["ContentHash"] = Text(row, "ContentHash"),
            ["CreatedBy"] = Actor("CreatedBy"),
            ["CreatedOn"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CreatedOn")),
            ["RequestedBy"] = Actor("RequestedBy"),
            ["RequestedAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "RequestedAt")),
            ["RequestNote"] = Text(row, "RequestNote"),
            ["ApprovedBy"] = Actor("ApprovedBy"),
            ["ApprovedAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "ApprovedAt")),
            ["RejectedBy"] = Actor("RejectedBy"),
            ["RejectedAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "RejectedAt")),
            ["RejectionReason"] = Text(row, "RejectionReason"),
            ["CancelledBy"] = Actor("CancelledBy"),
            ["CancelledAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CancelledAt")),
            ["FailureReason"] = Text(row, "FailureReason"),
            ["Attempts"] = AdsManagerJson.ToInt(AdsManagerJson.Get(row, "Attempts")),
            ["PublishedAt"] = AdsManagerJson.ToDate(AdsManagerJson.Get(row, "PublishedAt")),
            ["Delivery"] = delivery.ToDictionary(pair => pair.Key, rowView.DeliveryOf)
        };

        // History is read from the audit log entries for this post, ordered by creation time, with
        // their actors resolved in one lookup.
        if (includeHistory)
        {
            var entries = await Query("OBROVIK_APP_ADS_MANAGER_AUDIT_LOG",
            [
                Eq("Entity", "POST"),
                Eq("EntityId", RowId(row).ToString())
            ]);
            var audit = entries.OrderBy(entry => AdsManagerJson.ToDate(AdsManagerJson.Get(entry, "CreatedOn"))).ToList();
            var actors = await UsersByIds(audit.Select(entry => AdsManagerJson.ToGuid(Text(entry, "Actor")) ?? Guid.Empty));

            view["History"] = audit.Select(entry =>
            {
                var before = AdsManagerJson.ToElement(AdsManagerJson.Get(entry, "Before"));
                var after = AdsManagerJson.ToElement(AdsManagerJson.Get(entry, "After"));
                var actor = AdsManagerJson.ToGuid(Text(entry, "Actor"));

                return new Dictionary<string, object?>
                {
                    ["At"] = AdsManagerJson.ToDate(AdsManagerJson.Get(entry, "CreatedOn")),
                    ["Action"] = Text(entry, "Action"),
                    ["By"] = actor is null ? "System" : DisplayName(actors.GetValueOrDefault(actor.Value)) ?? actor.ToString(),
                    ["From"] = before.ValueKind == JsonValueKind.Object ? AdsManagerJson.Prop(before, "State") : null,
                    ["To"] = after.ValueKind == JsonValueKind.Object ? AdsManagerJson.Prop(after, "State") : null,
                    ["Source"] = after.ValueKind == JsonValueKind.Object ? AdsManagerJson.Prop(after, "Source") : null,
                    ["Note"] = after.ValueKind == JsonValueKind.Object ? AdsManagerJson.Prop(after, "Note") : null
                };
            }).ToList();
        }

        return view;
    }
}
