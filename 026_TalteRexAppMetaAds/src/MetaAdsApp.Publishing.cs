/*
 * Publishes one approved post to a Facebook Page or an Instagram account, moving each target's
 * TargetDelivery record from PENDING through CONTAINER and SUBMITTING to PUBLISHED. The caller's
 * save callback runs after every step Meta accepts, so a rerun after a crash resumes from the
 * stored ids instead of repeating uploads. Submit saves the SUBMITTING state before each one-shot
 * send. If that send's reply is lost, the two lookup helpers find the post by its text and its
 * time. The same class also loads the per-target records from a post row, emails people when a
 * post fails, deletes old unreferenced media and lists or creates daily reports.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.MetaAds.Interfaces;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.MetaAds;

/// <summary>
/// Publishing posts to Meta, one target at a time and crash-safely. The delivery
/// document on each post records what was accepted, so a worker that dies mid-post
/// resumes instead of posting twice.
/// </summary>
public partial class MetaAdsApp : TalteRexAppBase, IMetaAdsApp
{
    /// <summary>Publish one Page post — page photo, plain text/link, or a multi-image page photo post. Records the page-post id on the target.</summary>
    private async Task<PublishOutcome> PublishToPage(MetaClient client, PostingSettings settings,
        Dictionary<string, string> pageTokens, Dictionary<string, object?> row,
        List<Dictionary<string, object?>> media, TargetDelivery item,
        Func<Dictionary<string, object?>, Task<string>> urlOf, Func<Task> save)
    {
        var pageId = settings.PageId;
        // Page calls use a client that carries the Page's own token, which PageToken resolves from
        // the pageTokens map passed in by the caller.
        var page = client.WithToken(await PageToken(client, settings.PageId, pageTokens));
        var message = Text(row, "Message");
        var link = Text(row, "Link");
        // A row with no PostType counts as FEED.
        var postType = Text(row, "PostType") ?? "FEED";

        // If we died after a send whose answer was lost, the page usually did receive it.
        if (item.Status == "SUBMITTING" && item.PostId == null)
        {
            // If the lookup finds nothing, or fails and returns null, PostId stays null and the
            // post is sent again below.
            var sentText = postType != "CAROUSEL" && media.Count == 1 && Text(media[0], "Kind") != "VIDEO"
                && !string.IsNullOrWhiteSpace(link) ? $"{message}\n\n{link}".Trim() : message;
            var found = await FindPagePost(page, pageId, sentText, item.SubmittedAt);
            if (found != null) item.PostId = found;
        }

        // Once PostId is set, every send is skipped, so a rerun after a crash only fetches the
        // permalink and marks the target published.
        if (item.PostId == null)
        {
            JsonElement response;
            if (postType == "CAROUSEL")
            {
                // The photos are uploaded once and survive a retry.
                while (item.PhotoIds.Count < media.Count)
                {
                    // The next photo to upload is media[PhotoIds.Count], and each id is saved
                    // right after it is added. For example, with three media items and two saved
                    // ids, a retry uploads only media[2]. The photos are created unpublished and
                    // appear only through the feed post below.
                    var photo = await page.Post($"{pageId}/photos", new Dictionary<string, string>
                    {
                        ["url"] = await urlOf(media[item.PhotoIds.Count]),
                        ["published"] = "false",
                    });
                    // A missing id throws before save, so PhotoIds and the stored document stay
                    // unchanged for the retry.
                    item.PhotoIds.Add(photo.Prop("id") ?? throw new TransientPublishException("Meta returned no photo id"));
                    await save();
                }

                var form = new Dictionary<string, string> { ["message"] = message };
                // Each attached_media[i] value is a small JSON object holding one photo id, in
                // upload order.
                for (var i = 0; i < item.PhotoIds.Count; i++)
                    form[$"attached_media[{i}]"] = JsonSerializer.Serialize(
                        new Dictionary<string, string> { ["media_fbid"] = item.PhotoIds[i] });
                // Submit stamps SUBMITTING and SubmittedAt and saves them before this send, which
                // is what makes the lost-reply recovery above possible.
                response = await Submit(item, save, () => page.PostOnce($"{pageId}/feed", form));
            }
            else if (media.Count == 1 && Text(media[0], "Kind") == "VIDEO")
            {
                // A single VIDEO item goes to the videos edge, with the message as its
                // description; the link is not sent on this path.
                var url = await urlOf(media[0]);
                response = await Submit(item, save, () => page.PostOnce($"{pageId}/videos", new Dictionary<string, string>
                {
                    ["file_url"] = url,
                    ["description"] = message,
                }));
            }
            else if (media.Count == 1)
            {
                // Any other single item is posted as a photo.
                var photoUrl = await urlOf(media[0]);
                response = await Submit(item, save, () => page.PostOnce($"{pageId}/photos", new Dictionary<string, string>
                {
                    ["url"] = photoUrl,
                    // A bare /photos call ignores any link.
                    ["caption"] = string.IsNullOrWhiteSpace(link) ? message : $"{message}\n\n{link}".Trim(),
                }));
            }
            else
            {
                // Every remaining case is a feed post carrying the message and the link.
                response = await Submit(item, save, () => page.PostOnce($"{pageId}/feed", new Dictionary<string, string>
                {
                    ["message"] = message,
                    ["link"] = link,
                }));
            }

            // The reply's post_id is preferred and id is the fallback. Without either, the attempt
            // throws as transient and stays in SUBMITTING, so the next run searches before it
            // sends again.
            item.PostId = response.Prop("post_id") ?? response.Prop("id")
                ?? throw new TransientPublishException("Meta returned no post id");
            await save();
        }

        // ??= keeps a permalink that is already stored. TryPermalink returns null on API errors,
        // so a missing permalink never stops the target from being marked PUBLISHED.
        item.Permalink ??= await TryPermalink(page, item.PostId, "permalink_url");
        item.Status = "PUBLISHED";
        return PublishOutcome.Done;
    }

    /// <summary>Publish one Instagram post — single image, carousel, or Reel.</summary>
    private async Task<PublishOutcome> PublishToInstagram(MetaClient client, PostingSettings settings,
        Dictionary<string, object?> row, List<Dictionary<string, object?>> media, TargetDelivery item,
        Func<Dictionary<string, object?>, Task<string>> urlOf, Func<Task> save)
    {
        var ig = settings.IgAccountId;
        var caption = Text(row, "Message");
        // As on the Page path, a missing PostType means FEED.
        var postType = Text(row, "PostType") ?? "FEED";

        // Died between the publish call and its answer: Instagram keeps the media, so
        // dig it out before submitting the same container a second time.
        if (item.Status == "SUBMITTING" && item.PostId == null && item.ContainerId != null
            && await ContainerStatus(client, item.ContainerId) == "PUBLISHED")
        {
            // If the container reports PUBLISHED but the media is not listed yet, this throws as
            // transient. A later run then searches again, and the same container is never
            // published twice.
            item.PostId = await FindInstagramMedia(client, ig, caption, item.SubmittedAt);
            if (item.PostId == null)
                throw new TransientPublishException("Instagram published the post, but its id could not be found yet");
        }

        if (item.PostId == null)
        {
            // The quota is checked only before a new container is built, so a container that
            // already exists is not blocked by it.
            if (item.ContainerId == null)
            {
                var info = await InstagramQuota(client, ig);
                // Publishing is refused only when Remaining is an int of zero or less; a missing
                // or non-int value lets it proceed.
                if (info["Remaining"] is int remaining && remaining <= 0)
                    throw Fail(ErrorCodes.Get().MetaAdsApp().IG_QUOTA_EXHAUSTED,
                        $"{info["Used"]}/{info["Total"]} in the last 24 hours");

                if (postType == "CAROUSEL")
                {
                    // Children resume just like the Page photos: the next media item is
                    // media[ChildIds.Count], and each child is saved as soon as its id is known.
                    // Each child's type follows its own Kind.
                    while (item.ChildIds.Count < media.Count)
                    {
                        var isVideo = Text(media[item.ChildIds.Count], "Kind") == "VIDEO";
                        var child = await client.Post($"{ig}/media", new Dictionary<string, string>
                        {
                            ["is_carousel_item"] = "true",
                            ["media_type"] = isVideo ? "VIDEO" : null!,
                            [isVideo ? "video_url" : "image_url"] = await urlOf(media[item.ChildIds.Count]),
                        });
                        item.ChildIds.Add(child.Prop("id") ?? throw new TransientPublishException("Meta returned no container id"));
                        await save();
                    }

                    // The parent container is not saved until ContainerId is stored below. A crash
                    // before then builds a new parent from the children already saved.
                    var carousel = await client.Post($"{ig}/media", new Dictionary<string, string>
                    {
                        ["media_type"] = "CAROUSEL",
                        ["children"] = string.Join(",", item.ChildIds),
                        ["caption"] = caption,
                    });
                    item.ContainerId = carousel.Prop("id");
                }
                else if (postType == "REEL")
                {
                    // A REEL uses only media[0] as its video.
                    var container = await client.Post($"{ig}/media", new Dictionary<string, string>
                    {
                        ["media_type"] = "REELS",
                        ["video_url"] = await urlOf(media[0]),
                        ["caption"] = caption,
                    });
                    item.ContainerId = container.Prop("id");
                }
                else
                {
                    // Any other post type uses only media[0] as a single image.
                    var container = await client.Post($"{ig}/media", new Dictionary<string, string>
                    {
                        ["image_url"] = await urlOf(media[0]),
                        ["caption"] = caption,
                    });
                    item.ContainerId = container.Prop("id");
                }

                // Every branch ends here, so CONTAINER is saved only when there is an id to resume
                // from.
                if (item.ContainerId == null) throw new TransientPublishException("Meta returned no container id");
                item.Status = "CONTAINER";
                await save();
            }

            // A container can take Instagram a while; only submit once it finished.
            var status = await ContainerStatus(client, item.ContainerId);
            // Waiting leaves the state untouched, and the next attempt asks about the same
            // container again.
            if (status == "IN_PROGRESS") return PublishOutcome.Waiting;
            if (status is "ERROR" or "EXPIRED")
            {
                // Clearing the container and its children makes a later attempt rebuild everything
                // from the media, starting at PENDING.
                var dead = item.ContainerId;
                item.ContainerId = null;
                item.ChildIds.Clear();
                item.Status = "PENDING";
                throw Fail(ErrorCodes.Get().MetaAdsApp().META_ERROR,
                    $"Instagram could not process the media (container {dead}: {status})");
            }

            // The publish step goes through Submit, so a lost reply leaves SUBMITTING with
            // ContainerId still set. That is the state the recovery check above tests.
            var published = await Submit(item, save, () => client.PostOnce($"{ig}/media_publish", new Dictionary<string, string>
            {
                ["creation_id"] = item.ContainerId,
            }));
            item.PostId = published.Prop("id") ?? throw new TransientPublishException("Meta returned no media id");
            await save();
        }

        // Instagram names the field permalink, while the Page path asks for permalink_url.
        item.Permalink ??= await TryPermalink(client, item.PostId, "permalink");
        item.Status = "PUBLISHED";
        return PublishOutcome.Done;
    }

    // ----- Helpers -----

    private static async Task<string?> ContainerStatus(MetaClient client, string containerId)
    {
        var container = await client.Get(containerId, new Dictionary<string, string> { ["fields"] = "status_code" });
        // A reply without status_code counts as FINISHED, so that container goes straight on to
        // publishing.
        return container.Prop("status_code") ?? "FINISHED";
    }

    /// <summary>Look for an Instagram post this tenant made recently with the same caption, so a lost reply can be recovered.</summary>
    private async Task<string?> FindInstagramMedia(MetaClient client, string ig, string? caption, DateTime? since)
    {
        try
        {
            // The window opens two minutes before SubmittedAt, or 62 minutes ago when no time was
            // recorded. For example, a post submitted at 10:00 matches posts from 9:58 on.
            var from = (since ?? DateTime.UtcNow.AddHours(-1)).AddMinutes(-2);
            // The ten most recent media items are requested and filtered locally. A match needs an
            // equal trimmed caption, where null counts as empty, and a timestamp inside the
            // window.
            var media = await client.GetAll($"{ig}/media", new Dictionary<string, string>
            {
                ["fields"] = "id,caption,timestamp",
                ["limit"] = "10",
            }, 1);
            var found = media.FirstOrDefault(media =>
                (media.Prop("caption") ?? "").Trim() == (caption ?? "").Trim()
                && MetaAdsJson.ToDate(media.Prop("timestamp")) is { } stamp && stamp >= from);
            // FirstOrDefault on JsonElement yields an undefined element when nothing matches, so
            // the ValueKind check tells "none found" apart from a real post.
            return found.ValueKind == JsonValueKind.Object ? found.Prop("id") : null;
        }
        catch (MetaApiException ex)
        {
            // An API error is logged and treated as "not found", which leads the caller to resend
            // or to throw.
            _logger.LogWarning("[MetaAds] Looking for an unrecorded Instagram post failed: {Message}", ex.Display);
            return null;
        }
    }

    /// <summary>Same as above, for a Facebook Page.</summary>
    private async Task<string?> FindPagePost(MetaClient page, string pageId, string? message, DateTime? since)
    {
        try
        {
            var from = (since ?? DateTime.UtcNow.AddHours(-1)).AddMinutes(-2);
            // The time window is applied on the server through since, given in Unix seconds. The
            // match itself compares only the trimmed message text.
            var posts = await page.GetAll($"{pageId}/posts", new Dictionary<string, string>
            {
                ["fields"] = "id,message,created_time",
                ["since"] = new DateTimeOffset(from).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                ["limit"] = "25",
            }, 1);
            var wanted = (message ?? "").Trim();
            var found = posts.FirstOrDefault(post => (post.Prop("message") ?? "").Trim() == wanted);
            return found.ValueKind == JsonValueKind.Object ? found.Prop("id") : null;
        }
        catch (MetaApiException ex)
        {
            _logger.LogWarning("[MetaAds] Looking for an unrecorded Page post failed: {Message}", ex.Display);
            return null;
        }
    }

    /// <summary>Mark the target as submitting, record when, save the document, then send.</summary>
    private static async Task<JsonElement> Submit(TargetDelivery item, Func<Task> save, Func<Task<JsonElement>> send)
    {
        // The order matters: the state is saved before the send, so a crash after the send leaves
        // SUBMITTING as the sign that a lookup is needed. If save throws, nothing is sent.
        item.Status = "SUBMITTING";
        item.SubmittedAt = DateTime.UtcNow;
        await save();
        return await send();
    }

    private async Task<string?> TryPermalink(MetaClient client, string? id, string field)
    {
        try
        {
            // The same field name is requested and read back, so the caller picks permalink or
            // permalink_url.
            var post = await client.Get(id, new Dictionary<string, string> { ["fields"] = field });
            return post.Prop(field);
        }
        catch (MetaApiException ex)
        {
            _logger.LogInformation("[MetaAds] No permalink for {Id}: {Message}", id, ex.Display);
            return null;
        }
    }

    private static Dictionary<string, TargetDelivery> ReadDelivery(IDictionary<string, object?> row)
    {
        var stored = new Dictionary<string, TargetDelivery>();
        // Delivery maps each target to its record. If it is missing, not an object or not
        // parseable, every target starts again from a blank record.
        var raw = MetaAdsJson.ToElement(MetaAdsJson.Get(row, "Delivery"));
        if (raw.ValueKind == JsonValueKind.Object)
        {
            try { stored = JsonSerializer.Deserialize<Dictionary<string, TargetDelivery>>(raw.GetRawText(), MetaAdsJson.Options) ?? new(); }
            catch (JsonException) { stored = new(); }
        }
        // Targets selected after the first prepare get a clean document.
        foreach (var target in PostTargetsOf(row)) stored.TryAdd(target, new TargetDelivery());
        return stored;
    }

    /// <summary>Everyone who can act on a post learns it failed — requester, approver and the configured approvers by email.</summary>
    private async Task NotifyFailure(ProjectScope project, PostingSettings settings, Dictionary<string, object?> row, string reason)
    {
        // A missing requester or approver is passed as Guid.Empty.
        var people = await UsersByIds(new[]
        {
            MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "RequestedBy")) ?? Guid.Empty,
            MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "ApprovedBy")) ?? Guid.Empty,
        });
        // Addresses of the users found are joined with the configured approver emails, blanks are
        // dropped, and two addresses that differ only in letter case count as one.
        var recipients = people.Values
            .Select(user => user["Email"] as string).Where(email => !string.IsNullOrWhiteSpace(email))
            .Select(email => email!).Concat(settings.ApproverEmails)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no recipients, nothing is built or sent.
        if (recipients.Count == 0) return;

        var body = new StringBuilder();
        body.Append($"<p>A post in <b>{WebUtility.HtmlEncode(project.Name)}</b> could not be published.</p>");
        // The message is cut to 280 characters and HTML-encoded before its newlines become <br>,
        // so only those breaks reach the body as markup.
        body.Append($"<blockquote>{WebUtility.HtmlEncode(Excerpt(Text(row, "Message"), 280)).Replace("\n", "<br>")}</blockquote>");
        body.Append($"<p>Meta's reason: {WebUtility.HtmlEncode(reason)}</p>");
        body.Append("<p>Open Ads Manager → Posts to see it.</p>");

        // A failed send is only logged; it never fails the caller.
        if (!await TrySendEmail(recipients, $"Post failed to publish — {project.Name}", body.ToString()))
            _logger.LogWarning("[MetaAds] Failure email for post {Post} was not sent.", RowId(row));
    }

    private async Task CleanUpMedia()
    {
        try
        {
            var posts = await Query("OBROVIK_APP_META_ADS_POSTS", null, null);
            var live = new[] { "DRAFT", "REJECTED", "PENDING_APPROVAL", "SCHEDULED", "PUBLISHING" }.ToHashSet();
            // Media referenced by any post still in a live state is kept, however old it is.
            var inUse = posts.Where(row => live.Contains(PostState(row))).SelectMany(PostMediaIds).ToHashSet();

            var oldest = DateTime.UtcNow - PostRules.MediaRetention;
            var stored = await Query("OBROVIK_APP_META_ADS_POST_MEDIA", null, null);
            foreach (var media in stored)
            {
                if (inUse.Contains(RowId(media))) continue;
                // Media with no CreatedOn counts as created now, so it is never deleted.
                if ((MetaAdsJson.ToDate(MetaAdsJson.Get(media, "CreatedOn")) ?? DateTime.UtcNow) > oldest) continue;

                // The stored object is deleted before its record. If that throws, the record
                // survives and a later run can try again.
                await DeleteStoredObject(Text(media, "ObjectKey") ?? "");
                await Db(Actions.Get().Provider().Database().DeleteRecordById,
                    new DeleteRecordByIdModel { Collection = "OBROVIK_APP_META_ADS_POST_MEDIA", Id = RowId(media) });
            }
        }
        catch (Exception ex)
        {
            // Any error ends the whole pass, and the remaining media waits for the next run.
            _logger.LogWarning("[MetaAds] Media clean-up failed: {Message}", ex.Message);
        }
    }

    public Task<APIResult> GetReports(object obj)
    {
        return Run(nameof(GetReports), async () =>
        {
            var request = MetaAdsJson.Read<GetReportsModel>(obj) ?? new GetReportsModel();
            var project = await RequireProject(request.ProjectId, false);
            // The limit defaults to 30 and is clamped to the range 1 to 200; for example, 500
            // becomes 200 and 0 becomes 1.
            var limit = Math.Clamp(request.Limit ?? 30, 1, 200);

            var filters = new List<DatabaseQuerySearchItem> { InProject(project) };
            // The period is trimmed and upper-cased, so " daily " filters on DAILY.
            if (!string.IsNullOrWhiteSpace(request.Period)) filters.Add(Eq("Period", request.Period.Trim().ToUpperInvariant()));

            var reports = await Query("OBROVIK_APP_META_ADS_REPORTS", filters, null);
            // The newest range comes first, and ties go to the latest created. Rows without a
            // RangeStart sort last, because null ranks below every date.
            var shown = reports
                .OrderByDescending(row => MetaAdsJson.ToDate(MetaAdsJson.Get(row, "RangeStart")))
                .ThenByDescending(row => MetaAdsJson.ToDate(MetaAdsJson.Get(row, "CreatedOn")))
                .Take(limit)
                .Select(row => new Dictionary<string, object?>
                {
                    ["Id"] = RowId(row),
                    ["Period"] = Text(row, "Period"),
                    ["RangeStart"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "RangeStart")),
                    ["RangeEnd"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "RangeEnd")),
                    ["Metrics"] = MetaAdsJson.Get(row, "Metrics"),
                    ["AiSummary"] = Text(row, "AiSummary"),
                    ["AiRecommendations"] = MetaAdsJson.Get(row, "AiRecommendations"),
                    ["SentTo"] = Text(row, "SentTo"),
                    ["Status"] = Text(row, "Status"),
                    ["CreatedOn"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "CreatedOn")),
                })
                .ToList();

            return SuccessCodes.Get().MetaAdsApp().REPORTS_LOADED.GetAPIResult(shown, null, "");
        });
    }

    public Task<APIResult> SendDailyReport(object obj)
    {
        return Run(nameof(SendDailyReport), async () =>
        {
            var request = MetaAdsJson.Read<SendDailyReportModel>(obj) ?? new SendDailyReportModel();
            var project = await RequireProject(request.ProjectId, false);

            // Email is sent unless the request sets it to false explicitly; null counts as true.
            var report = await CreateDailyReport(project, ParseDay(request.Day), !(request.Email == false), null, project.UserId);
            return SuccessCodes.Get().MetaAdsApp().REPORT_CREATED.GetAPIResult(report, null, "");
        });
    }
}
