/*
 * Handles the review life cycle of a project's posts. A drafter moves a DRAFT or REJECTED post to
 * PENDING_APPROVAL, and an approver moves it to SCHEDULED or REJECTED. Either right may cancel,
 * and an approver removes posts that are already live on their targets. Each handler runs inside
 * Run and follows the same order: resolve the project, check the caller's right, load the post,
 * check its State, write the changed columns, record an Audit row with the old state, the new
 * state and the content hash, then reload the row to build the returned view. The content hash
 * stored at request time ties an approval to the exact content that was submitted.
 */
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
{
    public Task<APIResult> RequestApproval(object? obj)
        => Run(nameof(RequestApproval), async () =>
        {
            // When Read yields null, an empty model is used, so the project and post lookups, not
            // a null reference, decide how missing ids are reported.
            var input = AdsManagerJson.Read<RequestApprovalModel>(obj) ?? new RequestApprovalModel();
            var project = await RequireProject(input.ProjectId);
            await RequireDrafter();

            var row = await RequirePost(project, input.PostId);
            var status = PostState(row);
            // The state is checked before anything is written, so a post that is already pending,
            // scheduled or published is refused with its current state in the error.
            if (status is not ("DRAFT" or "REJECTED"))
                throw Fail(ErrorCodes.Get().AdsManagerApp().POST_NOT_EDITABLE, status);

            // Content is validated against the project's posting settings and attached media at
            // request time, and ApprovePost repeats the same CheckPost before scheduling.
            var settings = ReadPostingSettings(project.Id);
            var media = await MediaRows(project, PostMediaIds(row));
            ThrowIfInvalid(CheckPost(settings, row, media));

            // Check the proposed time against the constraints now rather than at approval, when it
            // is already too late to change anything.
            var publishAt = PublishAtOf(row);
            // A post with no proposed time passes here; its time is only resolved at approval,
            // where it falls back to now.
            if (publishAt is { } proposed)
            {
                var problem = PublishTimeProblem(settings, proposed, DateTime.UtcNow);
                if (problem is not null)
                    throw Fail(ErrorCodes.Get().AdsManagerApp().PUBLISH_TIME_OUTSIDE_WINDOW, problem);
            }

            // The hash of the row as it stands now is stored with the request, and ApprovePost
            // compares both the stored hash and a fresh one against it.
            var hash = ContentHash(row);
            var note = Blank(input.Note);

            // Clearing the three rejection columns means a resubmitted post no longer shows the
            // earlier rejection, while the audit row keeps that history.
            await Update("OBROVIK_APP_ADS_MANAGER_POSTS", RowId(row), new Dictionary<string, object?>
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
            // The audit keeps the prior state, so a first submission (from DRAFT) can be told
            // apart from a resubmission (from REJECTED).
            await Audit(project.Id, RowId(row), "REQUEST_APPROVAL", status, "PENDING_APPROVAL", hash, project.UserId, note);

            row = await RequirePost(project, input.PostId);

            // Reloaded after the save so the notification carries the state and hash that approvers will actually see.
            var freshRow = row;
            await NotifyApprovers(project, settings, freshRow, note);

            return SuccessCodes.Get().AdsManagerApp().APPROVAL_REQUESTED.GetAPIResult(await PostView(project, freshRow, null, false, false));
        });

    public Task<APIResult> GetPost(object? obj)
        => Run(nameof(GetPost), async () =>
        {
            var input = AdsManagerJson.Read<PostIdModel>(obj) ?? new PostIdModel();
            var project = await RequireProject(input.ProjectId);
            var row = await RequirePost(project, input.PostId);
            // Apart from resolving the project and the post, no drafter or approver right is
            // checked before the post is returned.
            return SuccessCodes.Get().AdsManagerApp().POST_LOADED.GetAPIResult(await PostView(project, row, null, true, true));
        });

    public Task<APIResult> ListPosts(object? obj)
        => Run(nameof(ListPosts), async () =>
        {
            var input = AdsManagerJson.Read<ListPostsModel>(obj) ?? new ListPostsModel();
            var project = await RequireProject(input.ProjectId);

            // Requested states are trimmed and upper-cased, so " pending_approval" matches
            // PENDING_APPROVAL. A null or empty list means no state filter.
            var states = input.States is { Count: > 0 }
                ? input.States.Select(s => s.Trim().ToUpperInvariant()).ToHashSet()
                : null;
            // The target filter goes through the same NormalizeTargets used for stored targets,
            // passing a one-item list and taking its first result.
            var target = string.IsNullOrWhiteSpace(input.Target) ? null : NormalizeTargets([input.Target]).First();
            var since = ParseDay(input.Since);
            var until = ParseDay(input.Until);
            // The limit defaults to 50 and is clamped to 1..200, so 0 becomes 1 and 500 becomes
            // 200.
            var limit = Math.Clamp(input.Limit ?? 50, 1, 200);

            // Every row of the project is loaded, and filtering, ordering and the limit are
            // applied in memory. Since and until are inclusive days compared with the date part of
            // PublishOrCreatedTime, and results run newest first.
            var rows = await Query("OBROVIK_APP_ADS_MANAGER_POSTS", [InProject(project)]);
            var matching = rows
                .Where(row => states is null || states.Contains(PostState(row)))
                .Where(row => target is null || PostTargetsOf(row).Contains(target))
                .Where(row => since is null || DateOnly.FromDateTime(PublishOrCreatedTime(row)) >= since)
                .Where(row => until is null || DateOnly.FromDateTime(PublishOrCreatedTime(row)) <= until)
                .OrderByDescending(PublishOrCreatedTime)
                .Take(limit)
                .ToList();

            // Resolved in one query rather than a lookup per person and column.
            var userColumns = new[] { "RequestedBy", "ApprovedBy", "RejectedBy", "CancelledBy", "CreatedBy" };
            // A missing or unparseable user id becomes Guid.Empty, so the single lookup may be
            // asked for an empty id alongside the real ones.
            var users = await UsersByIds(matching.SelectMany(row => userColumns.Select(column => AdsManagerJson.ToGuid(AdsManagerJson.Get(row, column)) ?? Guid.Empty)));

            var posts = new List<Dictionary<string, object?>>();
            foreach (var row in matching)
                posts.Add(await PostView(project, row, users, false, false));

            return SuccessCodes.Get().AdsManagerApp().POSTS_LOADED.GetAPIResult(posts);
        });

    public Task<APIResult> ApprovePost(object? obj)
        => Run(nameof(ApprovePost), async () =>
        {
            var input = AdsManagerJson.Read<ApprovePostModel>(obj) ?? new ApprovePostModel();
            var project = await RequireProject(input.ProjectId);
            await RequireApprover();

            var row = await RequirePost(project, input.PostId);
            var status = PostState(row);
            // Only a pending request can be approved. A post that was rejected must go back
            // through RequestApproval, which stores a new hash, before it can be approved.
            if (status != "PENDING_APPROVAL")
                throw Fail(ErrorCodes.Get().AdsManagerApp().POST_NOT_EDITABLE, status);

            var settings = ReadPostingSettings(project.Id);

            // The requester approving a post they wrote themselves defeats the second pair of eyes
            // the whole flow exists for, so it is refused unless allow-self-approval is enabled.
            // When it is enabled, only a project manager may actually do it.
            if ((AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "RequestedBy")) ?? Guid.Empty) == project.UserId
                && (!settings.AllowSelfApproval || !await IsProjectManager()))
                throw Fail(ErrorCodes.Get().AdsManagerApp().SELF_APPROVAL_NOT_ALLOWED);

            // A request carries the hash of what the requester reviewed. If the content has
            // changed since, the review no longer covers it, and approving anyway would put
            // unreviewed content behind the reviewer's name.
            var requested = Text(row, "ContentHash") ?? "";
            // The approver must send the hash they reviewed. For the check below to pass, three
            // things must hold: a stored hash exists, the row's current hash still equals it, and
            // the supplied hash matches it ignoring case and surrounding spaces.
            if (string.IsNullOrWhiteSpace(input.ContentHash))
                throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, nameof(input.ContentHash));
            if (requested.Length == 0 || ContentHash(row) != requested
                || !string.Equals(input.ContentHash.Trim(), requested, StringComparison.OrdinalIgnoreCase))
                throw Fail(ErrorCodes.Get().AdsManagerApp().APPROVAL_CONTENT_CHANGED);

            // The content check runs again against the current settings and media rather than
            // relying on the result from request time.
            var media = await MediaRows(project, PostMediaIds(row));
            ThrowIfInvalid(CheckPost(settings, row, media));

            // A time up to one minute in the past is moved to now; anything older is refused.
            var now = DateTime.UtcNow;
            // The approver's time wins, then the time proposed on the row, then now. With now at
            // 10:00:30, a time of 09:59:45 becomes 10:00:30, and 09:59:00 is refused.
            var publishAt = ParseTime(input.PublishAt, nameof(input.PublishAt)) ?? PublishAtOf(row) ?? now;
            if (publishAt < now)
            {
                if (publishAt < now.AddMinutes(-1))
                    throw Fail(ErrorCodes.Get().AdsManagerApp().PUBLISH_TIME_OUTSIDE_WINDOW, "The publish time has passed");
                publishAt = now;
            }
            if (PublishTimeProblem(settings, publishAt, now) is { } problem)
                throw Fail(ErrorCodes.Get().AdsManagerApp().PUBLISH_TIME_OUTSIDE_WINDOW, problem);

            // Checked on the resolved time rather than on whether the approver supplied one: the
            // limit exists so a day's posts are spread out.
            if (settings.MaxPostsPerDay is { } maxPerDay && await PostsOnDay(project, settings, publishAt, RowId(row)) >= maxPerDay)
                throw Fail(ErrorCodes.Get().AdsManagerApp().DAILY_LIMIT_REACHED, $"{maxPerDay} per day ({settings.LocalDay(publishAt):yyyy-MM-dd})");

            // Resetting Attempts and clearing NextAttemptAt and FailureReason gives the scheduled
            // post a fresh start, even if earlier delivery fields remain.
            await Update("OBROVIK_APP_ADS_MANAGER_POSTS", RowId(row), new Dictionary<string, object?>
            {
                ["State"] = "SCHEDULED",
                ["ApprovedBy"] = project.UserId,
                ["ApprovedAt"] = now,
                ["PublishAt"] = publishAt,
                ["Attempts"] = 0,
                ["NextAttemptAt"] = null,
                ["FailureReason"] = null
            });
            // The audit records the requested hash, which is the content the approval covers, and
            // the resolved publish time in UTC with invariant formatting.
            await Audit(project.Id, RowId(row), "APPROVE", status, "SCHEDULED", requested, project.UserId,
                "Publish at " + publishAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC");

            row = await RequirePost(project, input.PostId);
            return SuccessCodes.Get().AdsManagerApp().POST_APPROVED.GetAPIResult(await PostView(project, row));
        });

    public Task<APIResult> RejectPost(object? obj)
        => Run(nameof(RejectPost), async () =>
        {
            var input = AdsManagerJson.Read<RejectPostModel>(obj) ?? new RejectPostModel();
            var project = await RequireProject(input.ProjectId);
            await RequireApprover();

            var row = await RequirePost(project, input.PostId);
            var status = PostState(row);
            if (status != "PENDING_APPROVAL")
                throw Fail(ErrorCodes.Get().AdsManagerApp().POST_NOT_EDITABLE, status);

            // A null or whitespace-only reason trims to empty and is refused. The reason is stored
            // and audited in its trimmed form.
            var reason = input.Reason?.Trim() ?? "";
            if (reason.Length == 0)
                throw Fail(ErrorCodes.Get().AdsManagerApp().REJECTION_REASON_REQUIRED);

            // Only the rejection columns are written, so the request columns stay as they were.
            // RequestApproval clears the rejection columns again when the post is resubmitted.
            await Update("OBROVIK_APP_ADS_MANAGER_POSTS", RowId(row), new Dictionary<string, object?>
            {
                ["State"] = "REJECTED",
                ["RejectedBy"] = project.UserId,
                ["RejectedAt"] = DateTime.UtcNow,
                ["RejectionReason"] = reason
            });
            await Audit(project.Id, RowId(row), "REJECT", status, "REJECTED", Text(row, "ContentHash"), project.UserId, reason);

            row = await RequirePost(project, input.PostId);
            return SuccessCodes.Get().AdsManagerApp().POST_REJECTED.GetAPIResult(await PostView(project, row));
        });

    public Task<APIResult> CancelPost(object? obj)
        => Run(nameof(CancelPost), async () =>
        {
            var input = AdsManagerJson.Read<PostIdModel>(obj) ?? new PostIdModel();
            var project = await RequireProject(input.ProjectId);

            // Either a drafter or an approver may cancel.
            if (!await IsPolicyAllowed(DraftPostsAction) && !await IsPolicyAllowed(ApprovePostsAction))
                throw Fail(ErrorCodes.Get().AdsManagerApp().DRAFT_NOT_ALLOWED);

            var row = await RequirePost(project, input.PostId);
            var status = PostState(row);

            // Which states can be cancelled is decided entirely by PostStates.Cancellable.
            if (!PostStates.Cancellable.Contains(status))
                throw Fail(ErrorCodes.Get().AdsManagerApp().POST_NOT_EDITABLE, status);

            await Update("OBROVIK_APP_ADS_MANAGER_POSTS", RowId(row), new Dictionary<string, object?>
            {
                ["State"] = "CANCELLED",
                ["CancelledBy"] = project.UserId,
                ["CancelledAt"] = DateTime.UtcNow
            });
            await Audit(project.Id, RowId(row), "CANCEL", status, "CANCELLED", Text(row, "ContentHash"), project.UserId);

            row = await RequirePost(project, input.PostId);
            return SuccessCodes.Get().AdsManagerApp().POST_CANCELLED.GetAPIResult(await PostView(project, row));
        });

    public Task<APIResult> DeletePublishedPost(object? obj)
        => Run(nameof(DeletePublishedPost), async () =>
        {
            var input = AdsManagerJson.Read<PostIdModel>(obj) ?? new PostIdModel();
            var project = await RequireProject(input.ProjectId);

            // Removing a live post is destructive and visible to the page's audience, so it takes
            // the approver right, the same standard publishing was held to.
            await RequireApprover();

            var row = await RequirePost(project, input.PostId);
            var status = PostState(row);
            // The delivery map is keyed by target, and each entry holds a Status, a PostId and an
            // Error. Its entries are changed in place below and then serialized back onto the row.
            var delivery = ReadDelivery(row);

            // FAILED qualifies because one target failing leaves the others' posts live: deleting
            // again is then how the reviewer takes back the part that did publish.
            if (status != "PUBLISHED"
                && !(status == "FAILED" && delivery.Values.Any(d => d.Status == "PUBLISHED")))
                throw Fail(ErrorCodes.Get().AdsManagerApp().POST_NOT_EDITABLE, status);

            var client = RequireClient(project);
            var settings = ReadPostingSettings(project.Id);
            var errors = new List<string>();

            // Every published target is removed, each through the access it was published with: a
            // Page delete needs the Page's own token, not the user token used for the rest.
            foreach (var (target, item) in delivery.Where(pair => pair.Value.Status == "PUBLISHED" && pair.Value.PostId is not null))
            {
                try
                {
                    // The PAGE target gets a client carrying the token returned by PageToken for
                    // settings.PageId. Every other target uses the client as it is.
                    var meta = target == "PAGE" ? client.WithToken(await PageToken(client, settings.PageId)) : client;
                    await meta.Delete(item.PostId!);

                    // The marker is kept rather than the row cleared: it says the post is gone.
                    item.Status = "DELETED";
                    item.Error = null;
                }
                catch (MetaApiException adsException)
                {
                    // A failed delete leaves that entry PUBLISHED with its error recorded, and the
                    // loop goes on to the remaining targets.
                    item.Error = adsException.Display;
                    errors.Add(target + ": " + adsException.Display);
                }
            }

            // The workflow state only moves once every published target is actually gone: a post
            // live on one Page must not read as deleted just because another target succeeded.
            var allDeleted = delivery.Values.All(d => d.Status != "PUBLISHED");
            var next = allDeleted ? "DELETED" : status;

            // The delivery map is saved before any failure is thrown, so deletes that did succeed
            // are recorded and are not attempted again.
            await Update("OBROVIK_APP_ADS_MANAGER_POSTS", RowId(row), new Dictionary<string, object?>
            {
                ["State"] = next,
                ["Delivery"] = AdsManagerJson.Serialize(delivery)
            });
            await Audit(project.Id, RowId(row), "DELETE_PUBLISHED", status, next, Text(row, "ContentHash"), project.UserId,
                errors.Count > 0 ? string.Join("; ", errors) : null);

            // Failing loudly rather than returning a success-shaped body with the errors tucked
            // into Data. The per-target outcome stays visible both ways: on the post afterwards
            // and in the audit row.
            if (errors.Count > 0)
                throw Fail(ErrorCodes.Get().AdsManagerApp().DELETE_FAILED, string.Join("; ", errors));

            row = await RequirePost(project, input.PostId);
            return SuccessCodes.Get().AdsManagerApp().POST_DELETED.GetAPIResult(await PostView(project, row));
        });
    /// <summary>
    /// This returns a fixed success with no data and performs no right or project check.
    /// </summary>
    public Task<APIResult> ManageProjects(object? obj)
        => Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult());

    /// <summary>
    /// A caller counts as root only when the IsRoot claim is present and parses as true. With
    /// no HttpContext, an empty principal is used and the answer is false.
    /// </summary>
    private bool IsCurrentUserRoot()
    {
        var userClaim = (_contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal())
            .Claims.FirstOrDefault(c => c.Type == JWTClaimTypes.IsRoot.ToString());
        return userClaim != null && bool.TryParse(userClaim.Value, out bool isRootUser) && isRootUser;
    }

    /// <summary>
    /// Whether the calling user is a root user or is granted the manage-projects policy on this
    /// app. The answer is cached for the rest of the request.
    /// </summary>
    private async Task<bool> IsProjectManager()
    {
        // Root callers return before the cache is read or written and without running the
        // authorization action.
        if (IsCurrentUserRoot())
            return true;

        var items = _contextAccessor?.HttpContext?.Items;
        if (items != null && items.TryGetValue(ManagerItemKey, out var cached) && cached is bool yes)
            return yes;

        var manager = false;
        try
        {
            // The authorization action's Success flag is the answer. Any exception is logged and
            // leaves the answer false, and that false is cached too, so the caller is treated as a
            // non-manager for the rest of the request.
            var check = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authorization().IsActionAllowed,
                Data = new IsActionAllowedModel { ComponentCode = GetCode(), ActionName = ManageProjectsAction }
            });
            manager = check.Success;
        }
        catch (Exception exception)
        {
            _logger.LogWarning("[AdsManager] Checking the manager policy failed: {Message}", exception.Message);
        }

        // Without an HttpContext nothing is cached, so every call runs the authorization action
        // again.
        if (items != null)
            items[ManagerItemKey] = manager;

        return manager;
    }

    /// <summary>Projects the user is a member of, for membership checks that need no further query.</summary>
    private async Task<HashSet<Guid>> MemberProjectIds(Guid userId)
    {
        // Rows whose Project column does not parse as a Guid are dropped, and duplicate
        // memberships collapse in the set.
        var members = await Query("OBROVIK_APP_ADS_MANAGER_PROJECT_USERS", [Eq(nameof(ProjectUser.User), userId)]);
        return members
            .Select(row => AdsManagerJson.ToGuid(AdsManagerJson.Get(row, nameof(ProjectUser.Project))))
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToHashSet();
    }

    /// <summary>
    /// IsActive is true when the column is null. Otherwise it is converted with a default of true.
    /// UserId is Guid.Empty unless a user is passed in.
    /// </summary>
    private static ProjectScope ToScope(Dictionary<string, object?> row, Guid userId = default) => new()
    {
        Id = RowId(row),
        Name = Text(row, nameof(Project.Name)) ?? "",
        IsActive = AdsManagerJson.Get(row, nameof(Project.IsActive)) is null
            || AdsManagerJson.ToBool(AdsManagerJson.Get(row, nameof(Project.IsActive)), true),
        UserId = userId
    };
}
