/*
 * Carries a social post through its lifecycle, held as one row in OBROVIK_APP_META_ADS_POSTS: it is
 * created as DRAFT, edited, previewed, sent for approval with a content hash, and approved into
 * SCHEDULED. Every action first resolves the project and then checks the caller's role. It then
 * loads the post row, works out what changes, writes them, adds an audit entry and reloads the row
 * so the response shows what was stored. The hash stamped by RequestApproval is the link between
 * the steps: ApprovePost only goes ahead while the content still produces that same hash.
 * InstagramQuota separately reads the account's publishing quota.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.MetaAds.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;

namespace TalteRex.App.MetaAds;

public partial class MetaAdsApp : TalteRexAppBase, IMetaAdsApp
{
	/// <summary>
	/// Reads the first entry of the "data" array from content_publishing_limit. A missing usage
	/// counts as 0 and a missing total as null, and Remaining is null whenever the total is
	/// unknown.
	/// </summary>
	private static async Task<Dictionary<string, object?>> InstagramQuota(MetaClient client, string igAccountId)
	{
		// When the array is empty, FirstOrDefault yields a default JsonElement whose ValueKind is
		// Undefined, so both reads below check for Object before looking up any property.
		JsonElement limit = MetaAdsJson.Array(
			await client.Get(igAccountId + "/content_publishing_limit", new Dictionary<string, string> { ["fields"] = "quota_usage,config" }),
			"data").FirstOrDefault();

		int used = limit.ValueKind == JsonValueKind.Object &&
			limit.TryGetProperty("quota_usage", out JsonElement usage) &&
			usage.TryGetInt32(out int usedCount)
				? usedCount
				: 0;

		int? total = limit.ValueKind == JsonValueKind.Object &&
			limit.TryGetProperty("config", out JsonElement config) &&
			config.TryGetProperty("quota_total", out JsonElement quotaTotal) &&
			quotaTotal.TryGetInt32(out int totalCount)
				? totalCount
				: null;

		return new Dictionary<string, object?>
		{
			["Used"] = used,
			["Total"] = total,
			["Remaining"] = total is null ? null : Math.Max(0, total.Value - used)
		};
	}

	/// <summary>
	/// The project is resolved before the drafter role is checked. A null body becomes an empty
	/// model, which then fails on the missing targets.
	/// </summary>
	public Task<APIResult> CreatePostDraft(object obj) => Run(
		nameof(CreatePostDraft),
		async () =>
		{
			SavePostModel input = MetaAdsJson.Read<SavePostModel>(obj) ?? new SavePostModel();
			ProjectScope project = await RequireProject(input.ProjectId);
			await RequireDrafter();

			// Targets are checked after normalising, so input that normalises to nothing is
			// rejected as missing.
			List<string> targets = NormalizeTargets(input.Targets);
			if (targets.Count == 0)
			{
				throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, nameof(input.Targets));
			}

			string postType = NormalizePostType(input.PostType);
			List<Guid> mediaIds = await CheckMediaIds(project, input.MediaIds);
			DateTime? publishAt = ParseTime(input.PublishAt, nameof(input.PublishAt));

			// A new post always starts in DRAFT with zero attempts. Targets are stored
			// comma-joined, and media ids are stored as JSON after CheckMediaIds has accepted them
			// for this project.
			Guid id = await Insert("OBROVIK_APP_META_ADS_POSTS", new Dictionary<string, object?>
			{
				["Project"] = project.Id,
				["State"] = "DRAFT",
				["Targets"] = string.Join(",", targets),
				["PostType"] = postType,
				["Message"] = Blank(input.Message),
				["Link"] = Blank(input.Link),
				["MediaIds"] = MetaAdsJson.Serialize(mediaIds),
				["PublishAt"] = publishAt,
				["Attempts"] = 0
			}, userId: project.UserId);

			await Audit(project.Id, id, "CREATE", before: null, after: "DRAFT", actor: project.UserId);

			// The row is re-read so that the returned view shows the stored values, including the
			// generated ones.
			Dictionary<string, object?> created = (await Query("OBROVIK_APP_META_ADS_POSTS", [Eq("Id", id)])).First();
			return SuccessCodes.Get().MetaAdsApp().POST_SAVED.GetAPIResult(await PostView(project, created));
		});

	/// <summary>
	/// A partial update: a null field keeps its stored value, while a non-null one is normalised
	/// exactly as in CreatePostDraft.
	/// </summary>
	public Task<APIResult> UpdatePostDraft(object obj) => Run(
		nameof(UpdatePostDraft),
		async () =>
		{
			SavePostModel input = MetaAdsJson.Read<SavePostModel>(obj) ?? new SavePostModel();
			ProjectScope project = await RequireProject(input.ProjectId);
			await RequireDrafter();

			Dictionary<string, object?> row = await RequirePost(project, input.PostId);
			string state = PostState(row);
			if (!PostStates.Editable.Contains(state))
			{
				throw Fail(ErrorCodes.Get().MetaAdsApp().POST_NOT_EDITABLE, state);
			}

			// This stays empty when nothing was supplied, but a post outside DRAFT is still reset
			// below.
			Dictionary<string, object?> changes = [];

			if (input.Targets is not null)
			{
				List<string> targets = NormalizeTargets(input.Targets);
				if (targets.Count == 0)
				{
					throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, nameof(input.Targets));
				}

				changes["Targets"] = string.Join(",", targets);
			}

			if (input.PostType is not null)
			{
				changes["PostType"] = NormalizePostType(input.PostType);
			}

			if (input.Message is not null)
			{
				changes["Message"] = Blank(input.Message);
			}

			if (input.Link is not null)
			{
				changes["Link"] = Blank(input.Link);
			}

			if (input.MediaIds is not null)
			{
				changes["MediaIds"] = MetaAdsJson.Serialize(await CheckMediaIds(project, input.MediaIds));
			}

			// ClearPublishAt wins over PublishAt, so a request that sends both leaves the post
			// unscheduled.
			if (input.ClearPublishAt == true)
			{
				changes["PublishAt"] = null;
			}
			else if (input.PublishAt is not null)
			{
				changes["PublishAt"] = ParseTime(input.PublishAt, nameof(input.PublishAt));
			}

			// Editing a post that is pending, rejected or otherwise editable sends it back to
			// DRAFT and clears the hash and approval fields. An earlier approval therefore never
			// covers content it did not see, and the post has to go through RequestApproval again.
			if (state != "DRAFT")
			{
				changes["State"] = "DRAFT";
				changes["ContentHash"] = null;
				changes["ApprovedBy"] = null;
				changes["ApprovedAt"] = null;
			}

			await Update("OBROVIK_APP_META_ADS_POSTS", RowId(row), changes);
			// The audit always records DRAFT as the new state, even when the post was already a
			// draft.
			await Audit(project.Id, RowId(row), "UPDATE", before: state, after: "DRAFT", actor: project.UserId);

			row = await RequirePost(project, input.PostId);
			return SuccessCodes.Get().MetaAdsApp().POST_SAVED.GetAPIResult(await PostView(project, row));
		});

	/// <summary>
	/// A read-only check with no drafter requirement. It runs the same CheckPost as approval, so
	/// Valid here predicts whether RequestApproval will accept the post.
	/// </summary>
	public Task<APIResult> PreviewPost(object obj) => Run(
		nameof(PreviewPost),
		async () =>
		{
			PostIdModel input = MetaAdsJson.Read<PostIdModel>(obj) ?? new PostIdModel();
			ProjectScope project = await RequireProject(input.ProjectId);

			Dictionary<string, object?> row = await RequirePost(project, input.PostId);
			PostingSettings settings = ReadPostingSettings(project.Id);
			List<string> targets = PostTargetsOf(row);
			string postType = Text(row, "PostType") ?? "FEED";
			List<Dictionary<string, object?>> media = await MediaRows(project, PostMediaIds(row));

			PostCheck check = CheckPost(settings, targets, postType,
				Text(row, "Message"), Text(row, "Link"), media);

			DateTime? publishAt = PublishAtOf(row);
			// The publishing window is checked only when a time is set. A post with no time is not
			// flagged here.
			string? timeProblem = publishAt is null ? null : PublishTimeProblem(settings, publishAt.Value, DateTime.UtcNow);

			List<Dictionary<string, object?>> mediaViews = [.. media.Select(MediaView)];

			// ContentHash is what ApprovePost expects the approver to send back. Each target
			// carries its own issues, while the general issues and any time problem apply to all
			// targets.
			return SuccessCodes.Get().MetaAdsApp().POST_PREVIEWED.GetAPIResult(new Dictionary<string, object?>
			{
				["Valid"] = check.Valid && timeProblem is null,
				["Issues"] = check.General.Concat(timeProblem is null ? [] : [timeProblem]).ToList(),
				["ContentHash"] = ContentHash(row),
				["PublishAt"] = publishAt,
				["Targets"] = targets.Select(target => new Dictionary<string, object?>
				{
					["Target"] = target,
					["Ok"] = check.Target(target).Count == 0,
					["Issues"] = check.Target(target),
					["Preview"] = new Dictionary<string, object?>
					{
						["PostType"] = postType,
						["Text"] = Text(row, "Message"),
						["Link"] = target == "PAGE" ? Text(row, "Link") : null,
						["Media"] = mediaViews,
						["Account"] = target == "PAGE" ? settings.PageId : settings.IgAccountId
					}
				}).ToList()
			});
		});
	/// <summary>
	/// Only a DRAFT or a REJECTED post can be submitted. It must pass the same content, target and
	/// time checks that approval applies.
	/// </summary>
	public Task<APIResult> RequestApproval(object obj) => Run(
		nameof(RequestApproval),
		async () =>
		{
			RequestApprovalModel input = MetaAdsJson.Read<RequestApprovalModel>(obj) ?? new RequestApprovalModel();
			ProjectScope project = await RequireProject(input.ProjectId);
			await RequireDrafter();

			Dictionary<string, object?> row = await RequirePost(project, input.PostId);
			string state = PostState(row);
			if (state != "DRAFT" && state != "REJECTED")
			{
				throw Fail(ErrorCodes.Get().MetaAdsApp().POST_NOT_EDITABLE, state);
			}

			PostingSettings settings = ReadPostingSettings(project.Id);
			List<Dictionary<string, object?>> media = await MediaRows(project, PostMediaIds(row));

			// Asking for approval is asserting that it is ready to be published -
			// so a post that cannot be published cannot be asked for approval.
			ThrowIfInvalid(CheckPost(settings, PostTargetsOf(row),
				Text(row, "PostType") ?? "FEED",
				Text(row, "Message"), Text(row, "Link"), media));

			DateTime? publishAt = PublishAtOf(row);
			if (publishAt is not null)
			{
				string? timeProblem = PublishTimeProblem(settings, publishAt.Value, DateTime.UtcNow);
				if (timeProblem is not null)
				{
					throw Fail(ErrorCodes.Get().MetaAdsApp().PUBLISH_TIME_OUTSIDE_WINDOW, timeProblem);
				}
			}

			// A snapshot of the content at request time. ApprovePost recomputes the hash from the
			// row and compares it with this value.
			string hash = ContentHash(row);
			string? note = Blank(input.Note);

			// The rejection fields are cleared so that a resubmitted post does not carry its
			// earlier rejection.
			await Update("OBROVIK_APP_META_ADS_POSTS", RowId(row), new Dictionary<string, object?>
			{
				["State"] = "PENDING_APPROVAL",
				["ContentHash"] = hash,
				["RequestedBy"] = project.UserId,
				["RequestedAt"] = DateTime.UtcNow,
				["RequestNote"] = note,
				["RejectedBy"] = null,
				["RejectedAt"] = null,
				["RejectionReason"] = null
			});
			await Audit(project.Id, RowId(row), "REQUEST_APPROVAL", before: state, after: "PENDING_APPROVAL", hash: hash, note: note, actor: project.UserId);

			row = await RequirePost(project, input.PostId);
			Dictionary<string, object?> updated = row;

			// Tell the approvers.
			await NotifyApprovers(project, settings, updated, note);

			return SuccessCodes.Get().MetaAdsApp().APPROVAL_REQUESTED.GetAPIResult(await PostView(project, updated));
		});

	public Task<APIResult> GetPost(object obj) => Run(
		nameof(GetPost),
		async () =>
		{
			PostIdModel input = MetaAdsJson.Read<PostIdModel>(obj) ?? new PostIdModel();
			ProjectScope project = await RequireProject(input.ProjectId);

			Dictionary<string, object?> row = await RequirePost(project, input.PostId);
			// Unlike the other views, this one includes the audit history.
			return SuccessCodes.Get().MetaAdsApp().POST_LOADED.GetAPIResult(await PostView(project, row, includeHistory: true));
		});

	public Task<APIResult> ListPosts(object obj) => Run(
		nameof(ListPosts),
		async () =>
		{
			ListPostsModel input = MetaAdsJson.Read<ListPostsModel>(obj) ?? new ListPostsModel();
			ProjectScope project = await RequireProject(input.ProjectId);

			// States are trimmed and upper-cased before matching. A null or empty list applies no
			// state filter.
			HashSet<string>? states = input.States?.Count > 0
				? input.States.Select(s => s.Trim().ToUpperInvariant()).ToHashSet()
				: null;
			// The filter target is normalised the same way as stored targets, so its spelling
			// matches PostTargetsOf.
			string? target = string.IsNullOrWhiteSpace(input.Target) ? null : NormalizeTargets([input.Target!]).First();
			DateOnly? since = ParseDay(input.Since);
			DateOnly? until = ParseDay(input.Until);
			// For example, a missing limit gives 50, 0 gives 1 and 500 gives 200.
			int limit = Math.Clamp(input.Limit ?? 50, 1, 200);

			// All of the project's posts are loaded and then filtered in memory. They are ordered
			// by SortTimeOf, newest first, and only then cut to the limit.
			List<Dictionary<string, object?>> rows = (await Query("OBROVIK_APP_META_ADS_POSTS", [InProject(project)]))
				.Where(row =>
					(states is null || states.Contains(PostState(row))) &&
					(target is null || PostTargetsOf(row).Contains(target)) &&
					(!since.HasValue || DateOnly.FromDateTime(SortTimeOf(row)) >= since) &&
					(!until.HasValue || DateOnly.FromDateTime(SortTimeOf(row)) <= until))
				.OrderByDescending(SortTimeOf)
				.Take(limit)
				.ToList();

			// The users for every listed row are fetched in a single batch. A column without a
			// valid Guid contributes Guid.Empty.
			string[] userColumns =
				["RequestedBy", "ApprovedBy", "RejectedBy", "CancelledBy", "CreatedBy"];
			Dictionary<Guid, Dictionary<string, object?>> users = await UsersByIds(
				rows.SelectMany(row => userColumns.Select(column => MetaAdsJson.ToGuid(MetaAdsJson.Get(row, column)) ?? Guid.Empty)));

			List<Dictionary<string, object?>> posts = [];
			foreach (Dictionary<string, object?> row in rows)
			{
				posts.Add(await PostView(project, row, users));
			}

			return SuccessCodes.Get().MetaAdsApp().POSTS_LOADED.GetAPIResult(posts);
		});

	public Task<APIResult> ApprovePost(object obj) => Run(
		nameof(ApprovePost),
		async () =>
		{
			ApprovePostModel input = MetaAdsJson.Read<ApprovePostModel>(obj) ?? new ApprovePostModel();
			ProjectScope project = await RequireProject(input.ProjectId);
			await RequireApprover();

			Dictionary<string, object?> row = await RequirePost(project, input.PostId);
			string state = PostState(row);
			if (state != "PENDING_APPROVAL")
			{
				throw Fail(ErrorCodes.Get().MetaAdsApp().POST_NOT_EDITABLE, state);
			}

			PostingSettings settings = ReadPostingSettings(project.Id);
			// The requester may approve their own post only when the settings allow self-approval
			// and they are a project manager.
			if ((MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "RequestedBy")) ?? Guid.Empty) == project.UserId &&
				!(settings.AllowSelfApproval && await IsProjectManager()))
			{
				throw Fail(ErrorCodes.Get().MetaAdsApp().SELF_APPROVAL_NOT_ALLOWED, "");
			}

			// Approval is approval of THIS content. If it was edited after the request, the approver did not see the final version.
			string requested = Text(row, "ContentHash") ?? "";
			if (string.IsNullOrWhiteSpace(input.ContentHash))
			{
				throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, nameof(input.ContentHash));
			}

			// All three conditions must hold. A hash must have been stored. The current content
			// must still produce that hash, which catches edits after the request. The approver's
			// hash, compared case-insensitively, must match it too.
			if (requested.Length == 0 || ContentHash(row) != requested || !string.Equals(input.ContentHash.Trim(), requested, StringComparison.OrdinalIgnoreCase))
			{
				throw Fail(ErrorCodes.Get().MetaAdsApp().APPROVAL_CONTENT_CHANGED, "");
			}

			// The content was validated when approval was requested. Check the LIVE settings too -
			// a target may have been switched off since - and the media, which may have been removed.
			List<Dictionary<string, object?>> media = await MediaRows(project, PostMediaIds(row));
			ThrowIfInvalid(CheckPost(settings, PostTargetsOf(row),
				Text(row, "PostType") ?? "FEED",
				Text(row, "Message"), Text(row, "Link"), media));

			DateTime now = DateTime.UtcNow;
			// The approver's time comes first, then the stored time, then the current time.
			DateTime publishAt = ParseTime(input.PublishAt, nameof(input.PublishAt)) ?? PublishAtOf(row) ?? now;

			// Asking for a post to go out RIGHT NOW means NOW - give it a minute of grace, no more.
			if (publishAt < now)
			{
				if (publishAt >= now.AddMinutes(-1))
				{
					publishAt = now;
				}
				else
				{
					throw Fail(ErrorCodes.Get().MetaAdsApp().PUBLISH_TIME_OUTSIDE_WINDOW, "The publish time has passed");
				}
			}

			string? timeProblem = PublishTimeProblem(settings, publishAt, now);
			if (timeProblem is not null)
			{
				throw Fail(ErrorCodes.Get().MetaAdsApp().PUBLISH_TIME_OUTSIDE_WINDOW, timeProblem);
			}

			// This check uses the final publish time and passes the post's own id to PostsOnDay.
			// With a maximum of 3, a count of 3 posts for that local day blocks approval.
			if (settings.MaxPostsPerDay is { } max && await PostsOnDay(project, settings, publishAt, RowId(row)) >= max)
			{
				throw Fail(ErrorCodes.Get().MetaAdsApp().DAILY_LIMIT_REACHED, $"{max} per day ({settings.LocalDay(publishAt):yyyy-MM-dd})");
			}

			// The delivery state is reset, so a post that failed before starts again with no
			// attempts, no pending retry and no old failure reason.
			await Update("OBROVIK_APP_META_ADS_POSTS", RowId(row), new Dictionary<string, object?>
			{
				["State"] = "SCHEDULED",
				["ApprovedBy"] = project.UserId,
				["ApprovedAt"] = now,
				["PublishAt"] = publishAt,
				["Attempts"] = 0,
				["NextAttemptAt"] = null,
				["FailureReason"] = null
			});
			// The audit records the hash that was approved and the publish time in UTC.
			await Audit(project.Id, RowId(row), "APPROVE", before: state, after: "SCHEDULED", hash: requested,
				note: "Publish at " + publishAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC", actor: project.UserId);

			row = await RequirePost(project, input.PostId);
			return SuccessCodes.Get().MetaAdsApp().POST_APPROVED.GetAPIResult(await PostView(project, row));
		});
}
