/*
 * Runs one publishing pass for a project: it loads the project's posts, marks those still pending
 * approval past their publish time as expired, then publishes each due post in publish-time order
 * and adds each outcome name to the caller's counts. PublishDue builds the Meta client and a
 * Page-token cache once and shares them with every PublishOne call of the pass. PublishOne walks
 * the post's targets and saves the per-target delivery record after each one. It then decides from
 * the collected errors whether the post is published, waiting, retried later or failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Enums;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Meta;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

/// <summary>
/// Publishing to Meta.  Each tick expires posts whose approval came too
/// late, then publishes every due post to each target it names (the
/// Facebook Page and Instagram).  Each target's delivery record is saved
/// as the send proceeds, so a retry resumes it instead of posting twice.
/// A Page post is published with the Page's own access token.
/// </summary>
public partial class AdsManagerApp
{
	/// <summary>
	/// counts must already hold Expired and every name PublishOne returns, because incrementing a
	/// missing key through the indexer throws KeyNotFoundException.
	/// </summary>
	private async Task PublishDue(ProjectScope project, Dictionary<string, int> counts)
	{
		var now = DateTime.UtcNow;
		var posts = await Query(Tables.Posts,
			new List<DatabaseQuerySearchItem> { InProject(project) });

		// Approval deadline: not approved in time means it does not go out.
		foreach (var row in posts.Where(row => PostState(row) == PostStates.PendingApproval
			&& PublishAtOf(row) is { } publishAt && publishAt < now))
		{
			// Expiry needs a publish time, so a pending post with none is never expired here.
			await Update(Tables.Posts, RowId(row), new Dictionary<string, object?> { ["State"] = PostStates.Expired });
			await Audit(project.Id, RowId(row), AuditActions.Expire, before: PostStates.PendingApproval,
				after: PostStates.Expired, hash: Text(row, Tables.PostProperties.ContentHash),
				note: "Not approved before its publish time");
			counts["Expired"]++;
		}

		// Due: scheduled posts whose time has come, and publishing posts
		// whose next attempt is due.
		var due = posts.Where(row =>
			PostState(row) == PostStates.Scheduled && PublishAtOf(row).GetValueOrDefault(now) <= now
			|| PostState(row) == PostStates.Publishing
				&& AdsManagerJson.ToDate(AdsManagerJson.Get(row, Tables.PostProperties.NextAttemptAt)).GetValueOrDefault(now) <= now)
			.OrderBy(row => PublishAtOf(row).GetValueOrDefault(now)).ToList();
		// A Scheduled post with no publish time counts as due at once, and so does a Publishing
		// post with no NextAttemptAt, as after waiting for media; such posts sort as if scheduled
		// now. With nothing due, no settings or client are loaded.
		if (due.Count == 0) return;
		var settings = ReadPostingSettings(project.Id);
		MetaClient? client = null;
		string? clientError = null;
		// A missing client does not stop the pass: its message is kept, and each due post records
		// it as a transient error for its targets, so they are retried within their window.
		try { client = RequireClient(project); }
		catch (AdsManagerResultException ex)
		{
			clientError = (ex.Result.Message + " " + ex.Result.AdditionalErrorInformation).Trim();
		}
		// A Page token fetched for one post is reused by the later posts of this pass.
		var pageTokens = new Dictionary<string, string>();
		foreach (var candidate in due)
		{
			// Re-read each post: an earlier one in this tick may have taken
			// minutes, and a cancel or deletion must be honoured.
			var post = (await Query(Tables.Posts,
				new List<DatabaseQuerySearchItem> { Eq("Id", RowId(candidate)) })).FirstOrDefault();
			// Only posts still Scheduled or Publishing go on; a post that left those states or was
			// deleted since the first read is skipped.
			if (post == null || (PostState(post) != PostStates.Scheduled && PostState(post) != PostStates.Publishing)) continue;
			counts[await PublishOne(project, settings, client, clientError, pageTokens, post)]++;
		}
	}

	/// <summary>Publishes one post to every target it names; returns Published|Waiting|Retrying|Failed.</summary>
	private async Task<string> PublishOne(ProjectScope project, PostingSettings settings,
		MetaClient? client, string? clientError, Dictionary<string, string> pageTokens,
		Dictionary<string, object?> row)
	{
		var postId = RowId(row);
		var fromState = PostState(row);
		// The attempt is counted and written before any send, so a crash mid-send still spends it;
		// a Waiting outcome hands it back below.
		var attempts = AdsManagerJson.ToInt(AdsManagerJson.Get(row, Tables.PostProperties.Attempts)) + 1;
		if (fromState == PostStates.Scheduled)
		{
			await Update(Tables.Posts, postId, new Dictionary<string, object?> { ["State"] = PostStates.Publishing, ["Attempts"] = attempts });
			await Audit(project.Id, postId, AuditActions.PublishStart, before: PostStates.Scheduled,
				after: PostStates.Publishing, hash: Text(row, Tables.PostProperties.ContentHash));
		}
		else await Update(Tables.Posts, postId, new Dictionary<string, object?> { ["Attempts"] = attempts });

		var delivery = ReadDelivery(row);
		var media = await MediaRows(project, PostMediaIds(row));
		var urls = new Dictionary<Guid, string>();
		var errors = new List<string>();
		// Only transient failures are retried.
		var transientOnly = true;
		// An Instagram container still being processed: the post is not done
		// yet (a later tick finishes it), and the attempts are not spent waiting.
		bool waitingForMedia = false;
		// Save writes the whole delivery map, and the per-target helpers call it after every step
		// they record.
		Task Save() => Update(Tables.Posts, postId,
			new Dictionary<string, object?> { ["Delivery"] = JsonSerializer.Serialize(delivery, AdsManagerJson.Options) });
		// Storage URLs are cached for this post only; a path with no URL raises
		// AdsManagerResultException, which the target loop treats as permanent.
		async Task<string> UrlOf(Dictionary<string, object?> mediaRow)
		{
			var id = RowId(mediaRow);
			if (urls.TryGetValue(id, out var cached)) return cached;
			var url = await MintMediaUrl(Text(mediaRow, "ObjectKey") ?? "");
			urls[id] = url;
			return url;
		}

		foreach (var target in PostTargetsOf(row))
		{
			var track = delivery[target];
			if (track.Status == "PUBLISHED") continue;
			try
			{
				// Raised as transient, so it is caught below without clearing transientOnly.
				if (client == null) throw new TransientPublishException(clientError ?? "The project's Meta keys are not set");
				var outcome = target == PostTargets.Page
					? await PublishToPage(client, settings, pageTokens, row, media, track, UrlOf, Save)
					: await PublishToInstagram(client, settings, row, media, track, UrlOf, Save);
				// One target still waiting on an Instagram container keeps the post from being
				// marked published.
				waitingForMedia |= outcome == PublishOutcome.Waiting;
				track.Error = null;
			}
			catch (MetaApiException ex)
			{
				track.Error = ex.Display;
				errors.Add($"{target}: {ex.Display}");
				// A Meta error keeps the post retryable only if it is flagged transient or
				// rate-limited, is a 5xx, or has code 1 or 2; one permanent error on any target
				// makes the whole post non-retryable.
				transientOnly = transientOnly && (ex.IsTransient || ex.IsRateLimit || ex.HttpStatus >= 500
					|| ex.Code is 1 or 2);
			}
			catch (TransientPublishException ex)
			{
				// Transient and network failures are recorded but leave transientOnly as it is.
				track.Error = ex.Message;
				errors.Add($"{target}: {ex.Message}");
			}
			catch (HttpRequestException ex)
			{
				track.Error = ex.Message;
				errors.Add($"{target}: {ex.Message}");
			}
			catch (AdsManagerResultException ex)
			{
				track.Error = (ex.Result.Message + " " + ex.Result.AdditionalErrorInformation).Trim();
				errors.Add($"{target}: {track.Error}");
				transientOnly = false;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "[AdsManager] Publishing post {Post} to {Target} failed", postId, target);
				track.Error = ex.Message;
				errors.Add($"{target}: {ex.Message}");
				transientOnly = false;
			}
			// The track is saved after every target, success or not, so the next attempt resumes
			// from exactly this record.
			await Save();
		}

		var now = DateTime.UtcNow;
		if (errors.Count == 0 && !waitingForMedia)
		{
			await Update(Tables.Posts, postId, new Dictionary<string, object?>
			{
				["State"] = PostStates.Published, ["PublishedAt"] = now,
				["NextAttemptAt"] = null, ["FailureReason"] = null,
			});
			// The reason lists each target with its permalink, or its post id when no permalink
			// was read.
			await Audit(project.Id, postId, AuditActions.Published, before: PostStates.Publishing,
				after: PostStates.Published, hash: Text(row, Tables.PostProperties.ContentHash),
				note: string.Join(" ", delivery.Select(pair => pair.Key + ": " + (pair.Value.Permalink ?? pair.Value.PostId))));
			return "Published";
		}
		if (errors.Count == 0)
		{
			// Waiting for media: the attempt the tick just counted is handed
			// back — this outcome spends none.
			await Update(Tables.Posts, postId, new Dictionary<string, object?>
			{
				["NextAttemptAt"] = null, ["Attempts"] = attempts - 1,
			});
			return PublishOutcome.Waiting.ToString();
		}

		// The window counts from the publish time, or, when the post has none, from before the
		// backoff delays its earlier attempts have already waited.
		var reason = string.Join("; ", errors);
		var windowStart = PublishAtOf(row) ?? now.Subtract(Enumerable.Range(0, attempts - 1)
			.Aggregate(TimeSpan.Zero, (sum, i) => sum + RetryDelays[Math.Min(i, RetryDelays.Length - 1)]));
		// RetryWindow is measured from the scheduled time.
		if (transientOnly && now < windowStart.Add(PostRules.RetryWindow))
		{
			// Backoff grows with attempts and sticks at the last entry: attempt 1 uses
			// RetryDelays[0], and with four delays, attempts 4 and later all use RetryDelays[3].
			var delay = RetryDelays[Math.Min(attempts - 1, RetryDelays.Length - 1)];
			await Update(Tables.Posts, postId, new Dictionary<string, object?>
			{
				["NextAttemptAt"] = now.Add(delay), ["FailureReason"] = reason,
			});
			_logger.LogWarning("[AdsManager] Post {Post} will be retried in {Minutes} min: {Reason}", postId, delay.TotalMinutes, reason);
			return "Retrying";
		}
		// A permanent error, or a transient one past the window, ends the post as Failed and
		// notifies.
		await Update(Tables.Posts, postId, new Dictionary<string, object?>
		{
			["State"] = PostStates.Failed, ["NextAttemptAt"] = null, ["FailureReason"] = reason,
		});
		await Audit(project.Id, postId, AuditActions.Fail, before: PostStates.Publishing,
			after: PostStates.Failed, hash: Text(row, Tables.PostProperties.ContentHash), note: reason);
		await NotifyFailure(project, settings, row, reason);
		return "Failed";
	}
}
