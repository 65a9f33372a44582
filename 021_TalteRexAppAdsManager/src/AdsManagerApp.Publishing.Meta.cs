/*
 * Sends one post to a single target, the Facebook Page or Instagram, and makes each send
 * resumable. Every step that creates something at Meta records its id in the target's
 * TargetDelivery and calls the save callback before moving on. Submit marks the track Submitting
 * before the final request, so a later attempt that finds Submitting with no post id first
 * searches Meta for a post that went out unrecorded. Page posts use a Page access token from
 * PageToken; Instagram posts go through a media container whose status decides whether to wait,
 * rebuild or publish. ReadDelivery rebuilds the per-target tracks from the post row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Enums;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Meta;
using TalteRex.Abstractions.Core;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

/// <summary>
/// Publishing PER TARGET, and the idempotency machinery it shares with
/// the publishing tick: the about-to-happen markers, the post lookup on
/// a retry, and the Instagram container status check.
/// </summary>
public partial class AdsManagerApp
{
	/// <summary>The Page's own access token, cached per Page when a cache is given.</summary>
	private async Task<string> PageToken(MetaClient client, string pageId, Dictionary<string, string>? cache = null)
	{
		// Without a cache, every call asks Meta for the token again.
		if (cache != null && cache.TryGetValue(pageId, out var cached)) return cached;
		var token = AdsManagerJson.Prop(await client.Get(pageId,
				new Dictionary<string, string> { ["fields"] = "access_token" }), "access_token")
			?? throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).META_PERMISSION_MISSING,
				"pages_manage_posts (no Page access token)");
		if (cache != null) cache[pageId] = token;
		return token;
	}

	/// <summary>Publishes the Page post — or resumes a recorded one.</summary>
	private async Task<PublishOutcome> PublishToPage(MetaClient client, PostingSettings settings,
		Dictionary<string, string> pageTokens, Dictionary<string, object?> row,
		List<Dictionary<string, object?>> media, TargetDelivery item,
		Func<Dictionary<string, object?>, Task<string>> urlOf, Func<Task> save)
	{
		// The Page token is fetched before any lookup or send, so a missing token stops the target
		// before anything is posted.
		var pageClient = client.WithToken(await PageToken(client, settings.PageId, pageTokens));
		var pageId = settings.PageId;
		var message = MessageFor(row, PostTargets.Page);
		var link = Text(row, Tables.PostProperties.Link);
		var postType = Text(row, Tables.PostProperties.PostType) ?? PostTypes.Feed;

		// A retry after a transport error: the last request may have created
		// the post.  Look it up before sending anything.
		if (item.Status == DeliveryStatus.Submitting && item.PostId == null
			&& await FindPagePost(pageClient, pageId, message, item.SubmittedAt) is { } found)
		{
			// A found post is adopted, so nothing is sent again and only the permalink is read.
			item.PostId = found;
		}

		JsonElement created;
		if (item.PostId == null)
		{
			if (postType == PostTypes.Carousel)
			{
				// Each photo is uploaded unattached FIRST; a resume reuses the
				// photo ids already recorded.
				for (var index = item.PhotoIds.Count; index < media.Count; index++)
				{
					// With four media and two photo ids recorded, this loop uploads only media 2
					// and 3, saving each new id before the next upload.
					var photo = await pageClient.Post(pageId + "/photos",
						new Dictionary<string, string> { ["url"] = await urlOf(media[index]), ["published"] = "false" });
					item.PhotoIds.Add(AdsManagerJson.Prop(photo, "id")
						?? throw new TransientPublishException("Meta returned no photo id"));
					await save();
				}
				var carouselForm = new Dictionary<string, string> { ["message"] = message };
				// attached_media[i] pairs each recorded photo id, in order, with the feed post.
				for (var index = 0; index < item.PhotoIds.Count; index++)
					carouselForm[$"attached_media[{index}]"] = JsonSerializer.Serialize(new { media_fbid = item.PhotoIds[index] });
				created = await Submit(item, save, () => pageClient.PostOnce(pageId + "/feed", carouselForm));
			}
			else if (media.Count == 1 && Text(media[0], Tables.MediaProperties.Kind) == AdsManagerMedia.Video)
			{
				var videoUrl = await urlOf(media[0]);
				// A single video goes to the videos edge, with the message as its description.
				created = await Submit(item, save, () => pageClient.PostOnce(pageId + "/videos",
					new Dictionary<string, string> { ["file_url"] = videoUrl, ["description"] = message }));
			}
			else if (media.Count == 1)
			{
				var photoUrl = await urlOf(media[0]);
				created = await Submit(item, save, () => pageClient.PostOnce(pageId + "/photos", new Dictionary<string, string>
				{
					["url"] = photoUrl,
					// The caption is where Page photo posts carry their link.
					["caption"] = string.IsNullOrWhiteSpace(link) ? message : (message + "\n\n" + link).Trim(),
				}));
			}
			else
			{
				// Without media, the post is a feed post carrying the message and the link.
				var feedForm = new Dictionary<string, string> { ["message"] = message, ["link"] = link! };
				created = await Submit(item, save, () => pageClient.PostOnce(pageId + "/feed", feedForm));
			}
			// post_id is taken first and id when it is absent; with neither, the transient error
			// brings a retry, and the Submitting mark makes that retry search for the post first.
			item.PostId = AdsManagerJson.Prop(created, "post_id")
				?? AdsManagerJson.Prop(created, "id")
				?? throw new TransientPublishException("Meta returned no post id");
			await save();
		}

		// ??= keeps a permalink already recorded; a failed read leaves it null, and the target is
		// still published.
		item.Permalink ??= await TryPermalink(pageClient, item.PostId, "permalink_url");
		item.Status = DeliveryStatus.Published;
		return PublishOutcome.Done;
	}

	/// <summary>Finds a Page post that went out after the send began but was never recorded.</summary>
	private async Task<string?> FindPagePost(MetaClient page, string pageId, string? message, DateTime? since)
	{
		// The search starts two minutes before the recorded send time, or an hour and two minutes
		// back when none is recorded: a send marked at 10:00 searches from 09:58.
		var from = (since ?? DateTime.UtcNow.AddHours(-1)).AddMinutes(-2);
		try
		{
			var posts = await page.GetAll(pageId + "/posts", new Dictionary<string, string>
			{
				["fields"] = "id,message,created_time",
				["since"] = ((DateTimeOffset)from).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
				["limit"] = "25",
			});
			var wanted = (message ?? "").Trim();
			// The first post whose trimmed message equals the trimmed message sent is taken; a
			// null message matches posts with no text.
			var found = posts.FirstOrDefault(post => (AdsManagerJson.Prop(post, "message") ?? "").Trim() == wanted);
			// With no match, FirstOrDefault yields a default JsonElement, whose ValueKind is
			// Undefined, so null is returned.
			return found.ValueKind == JsonValueKind.Object ? AdsManagerJson.Prop(found, "id") : null;
		}
		catch (MetaApiException ex)
		{
			// A failed lookup yields null, and the caller then sends the post.
			_logger.LogWarning("[AdsManager] Looking for an unrecorded Page post failed: {Message}", ex.Display);
			return null;
		}
	}

	/// <summary>
	/// Publishes the Instagram post — or resumes a recorded container.
	/// Image containers are ready as soon as they exist; VIDEO / REELS
	/// containers are asynchronous, so this reports Waiting while the
	/// container's status_code is IN_PROGRESS.
	/// </summary>
	private async Task<PublishOutcome> PublishToInstagram(MetaClient client, PostingSettings settings,
		Dictionary<string, object?> row, List<Dictionary<string, object?>> media, TargetDelivery item,
		Func<Dictionary<string, object?>, Task<string>> urlOf, Func<Task> save)
	{
		var ig = settings.IgAccountId;
		var caption = MessageFor(row, PostTargets.Instagram);
		var postType = Text(row, Tables.PostProperties.PostType) ?? PostTypes.Feed;

		// A retry after the publish was submitted: the container may already
		// be published.  Look the post up before sending it again.
		if (item.Status == DeliveryStatus.Submitting && item.PostId == null && item.ContainerId != null
			&& await ContainerStatus(client, item.ContainerId) == "PUBLISHED")
		{
			// The media id is searched by caption near the send time; if it is not found yet, the
			// transient error makes a later pass look again rather than publish twice.
			item.PostId = await FindInstagramMedia(client, ig, caption, item.SubmittedAt);
			if (item.PostId == null)
				throw new TransientPublishException("Instagram published the post, but its id could not be found yet");
		}

		if (item.PostId == null)
		{
			if (item.ContainerId == null)
			{
				// The publishing limit is checked only before a new container
				// is created.
				var quota = await InstagramQuota(client, ig);
				// A Remaining of zero or less stops the target before anything is created; a
				// Remaining that is not an int lets it proceed.
				if (quota["Remaining"] is int left && left <= 0)
					throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).IG_QUOTA_EXHAUSTED,
						$"{quota["Used"]}/{quota["Total"]} in the last 24 hours");
				if (postType == PostTypes.Carousel)
				{
					// Child containers resume like Page carousel photos, starting after the ids
					// already recorded.
					for (var index = item.ChildIds.Count; index < media.Count; index++)
					{
						var isVideo = Text(media[index], Tables.MediaProperties.Kind) == AdsManagerMedia.Video;
						var child = await client.Post(ig + "/media", new Dictionary<string, string>
						{
							["is_carousel_item"] = "true",
							["media_type"] = isVideo ? AdsManagerMedia.Video : null!,
							[isVideo ? "video_url" : "image_url"] = await urlOf(media[index]),
						});
						item.ChildIds.Add(AdsManagerJson.Prop(child, "id")
							?? throw new TransientPublishException("Meta returned no container id"));
						await save();
					}
					var carousel = await client.Post(ig + "/media", new Dictionary<string, string>
					{
						["media_type"] = "CAROUSEL", ["children"] = string.Join(",", item.ChildIds), ["caption"] = caption,
					});
					item.ContainerId = AdsManagerJson.Prop(carousel, "id");
				}
				else if (postType == PostTypes.Reel)
				{
					// A Reel is ONE video container whose type is REELS, not
					// VIDEO.
					var reel = await client.Post(ig + "/media", new Dictionary<string, string>
					{
						["media_type"] = MediaTypes.Reels,
						["video_url"] = await urlOf(media[0]), ["caption"] = caption,
					});
					item.ContainerId = AdsManagerJson.Prop(reel, "id");
				}
				else
				{
					var singleVideo = Text(media[0], Tables.MediaProperties.Kind) == AdsManagerMedia.Video;
					var single = await client.Post(ig + "/media", new Dictionary<string, string>
					{
						["media_type"] = singleVideo ? AdsManagerMedia.Video : null!,
						[singleVideo ? "video_url" : "image_url"] = await urlOf(media[0]), ["caption"] = caption,
					});
					item.ContainerId = AdsManagerJson.Prop(single, "id");
				}
				// A new container's id and the Container status are saved before its status is
				// polled.
				if (item.ContainerId == null) throw new TransientPublishException("Meta returned no container id");
				item.Status = DeliveryStatus.Container;
				await save();
			}
			// An existing container is polled on every pass until it leaves IN_PROGRESS.
			var status = await ContainerStatus(client, item.ContainerId);
			switch (status)
			{
				case StatusCodes.InProgress: return PublishOutcome.Waiting;
				// An errored or expired container is dropped with its children and the track reset
				// to Pending, so the next attempt builds fresh ones; PublishOne saves this reset
				// after catching the error.
				case StatusCodes.Error or StatusCodes.Expired:
					var gone = item.ContainerId;
					item.ContainerId = null;
					item.ChildIds.Clear();
					item.Status = DeliveryStatus.Pending;
					throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).META_ERROR,
						$"Instagram could not process the media (container {gone}: {status})");
			}
			// creation_id names the finished container; Submit marks the track first, so a lost
			// reply is caught by the PUBLISHED check above on the next attempt.
			var submitted = await Submit(item, save, () => client.PostOnce(ig + "/media_publish",
				new Dictionary<string, string> { ["creation_id"] = item.ContainerId }));
			// media_publish answers with {"id": MEDIA_ID}.
			item.PostId = AdsManagerJson.Prop(submitted, "id")
				?? throw new TransientPublishException("Meta returned no media id");
			await save();
		}
		item.Permalink ??= await TryPermalink(client, item.PostId, "permalink");
		item.Status = DeliveryStatus.Published;
		return PublishOutcome.Done;
	}

	private static async Task<string> ContainerStatus(MetaClient client, string containerId)
	{
		var data = await client.Get(containerId, new Dictionary<string, string> { ["fields"] = "status_code" });
		// A response without status_code reads as finished, so the container goes on to be
		// published.
		return AdsManagerJson.Prop(data, "status_code") ?? StatusCodes.Finished;
	}

	/// <summary>Finds an Instagram post that went out after the send began but was never recorded.</summary>
	private async Task<string?> FindInstagramMedia(MetaClient client, string ig, string? caption, DateTime? since)
	{
		var from = (since ?? DateTime.UtcNow.AddHours(-1)).AddMinutes(-2);
		try
		{
			// Only the ten newest media are fetched, and the time window is applied locally to
			// each item's timestamp.
			var media = await client.GetAll(ig + "/media", new Dictionary<string, string>
			{
				["fields"] = "id,caption,timestamp", ["limit"] = "10",
			});
			var wanted = (caption ?? "").Trim();
			var found = media.FirstOrDefault(item =>
				(AdsManagerJson.Prop(item, "caption") ?? "").Trim() == wanted
				&& AdsManagerJson.ToDate(AdsManagerJson.Prop(item, "timestamp")) is { } at && at >= from);
			return found.ValueKind == JsonValueKind.Object ? AdsManagerJson.Prop(found, "id") : null;
		}
		catch (MetaApiException ex)
		{
			_logger.LogWarning("[AdsManager] Looking for an unrecorded Instagram post failed: {Message}", ex.Display);
			return null;
		}
	}

	/// <summary>One send, recorded as about-to-happen before Meta is told.</summary>
	private static async Task<JsonElement> Submit(TargetDelivery item, Func<Task> save,
		Func<Task<JsonElement>> send)
	{
		// SubmittedAt bounds the later search for an unrecorded post. Saving before the send means
		// a reply lost to a crash or timeout still leaves a Submitting track behind.
		item.Status = DeliveryStatus.Submitting;
		item.SubmittedAt = DateTime.UtcNow;
		await save();
		// An exception from the send propagates with the track still Submitting.
		return await send();
	}

	/// <summary>
	/// The post's permalink, or null when Meta does not give it.  The link
	/// is cosmetic, so a failed read never fails the target.
	/// </summary>
	private async Task<string?> TryPermalink(MetaClient client, string id, string field)
	{
		// Only Meta API errors are swallowed; other exceptions reach PublishOne's handlers.
		try
		{
			return AdsManagerJson.Prop(await client.Get(id,
				new Dictionary<string, string> { ["fields"] = field }), field);
		}
		catch (MetaApiException ex)
		{
			_logger.LogInformation("[AdsManager] No permalink for {Id}: {Message}", id, ex.Display);
			return null;
		}
	}

	/// <summary>The delivery record; targets without one yet get a PENDING track.</summary>
	private static Dictionary<string, TargetDelivery> ReadDelivery(
		System.Collections.Generic.IDictionary<string, object?> row)
	{
		Dictionary<string, TargetDelivery> delivery = new();
		// A missing, non-object or unreadable record starts an empty map rather than failing the
		// post.
		if (AdsManagerJson.ToElement(AdsManagerJson.Get(row, Tables.PostProperties.Delivery)) is
			{ ValueKind: JsonValueKind.Object } element)
		{
			try { delivery = JsonSerializer.Deserialize<Dictionary<string, TargetDelivery>>(element.GetRawText(), AdsManagerJson.Options) ?? new(); }
			catch (JsonException) { delivery = new(); }
		}
		// TryAdd keeps recorded tracks and adds a fresh one only for targets with none, which is
		// why PublishOne can index delivery[target] without a check.
		foreach (var target in PostTargetsOf(row)) delivery.TryAdd(target, new TargetDelivery());
		return delivery;
	}
}
