/*
 * Runs the approval workflow for ad campaign drafts stored in OBROVIK_APP_ADS_MANAGER_CAMPAIGNS. A
 * draft moves from DRAFT to PENDING_APPROVAL, which stores a content hash, and then either to
 * LAUNCH_QUEUED, which also writes an approval record, or to REJECTED. Campaigns can also be
 * cancelled, and live ones can be paused on the ad platform. Each handler runs inside Run and
 * follows the same order: read the input, resolve the project, check permission, load the row,
 * check its state, write the change, audit it, then reload the row to build the response. Approval
 * recomputes the hash, so an edit made after the request blocks the launch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using Microsoft.AspNetCore.Http;
namespace TalteRex.App.AdsManager
{
    public partial class AdsManagerApp
    {
        /// <summary>
        /// Policy action names. PauseCampaign accepts a caller who holds either of them.
        /// </summary>
#if false // repeat: the build takes these from AdsManagerApp.cs
        internal const string DraftCampaignsAction = "OBROVIK_APP_ADS_MANAGER_DRAFT_CAMPAIGNS";
        internal const string ApproveCampaignsAction = "OBROVIK_APP_ADS_MANAGER_APPROVE_CAMPAIGNS";
#endif

        /// <summary>
        /// Saving from any editable state resets the row to DRAFT and clears ContentHash and the
        /// request fields, so any pending request is voided and must be made again.
        /// </summary>
        public Task<Abstractions.Core.APIResult> UpdateCampaignDraft(object? obj)
            => Run(nameof(UpdateCampaignDraft), async () =>
            {
                // A null or unreadable payload becomes an empty model, so later steps never see a
                // null input.
                var input = AdsManagerJson.Read<Models.SaveCampaignDraftModel>(obj) ?? new();
                var project = await RequireProject(input.ProjectId, false);
                await RequireCampaignDrafter();
                var row = await RequireCampaignDraft(project, input.CampaignId);
                var state = CampaignState(row);
                // CampaignStates.Editable decides which states may be edited; any other state is
                // reported back in the error.
                if (!CampaignStates.Editable.Contains(state)) throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_NOT_EDITABLE, state);
                var draft = NormalizeDraft(input.Draft);
                // Media ids are checked before anything is written, so a bad id leaves the stored
                // draft untouched.
                await CheckDraftMediaIds(project, draft);
                // Columns are built with the account currency as it is now, which can differ from
                // the currency stored on the row.
                var values = DraftColumns(draft, await AccountCurrency(project));
                values["State"] = "DRAFT";
                values["ContentHash"] = null;
                values["RequestedBy"] = null;
                values["RequestedAt"] = null;
                values["RequestNote"] = null;
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(row), values);
                // An audit entry is written only when the state really changes. For example,
                // REJECTED to DRAFT is logged as EDIT, but re-saving a DRAFT is not logged.
                if (state != "DRAFT") await AuditCampaign(project.Id, RowId(row), "EDIT", state, "DRAFT", null, project.UserId);
                // The row is reloaded so the view shows the stored values rather than the input.
                var updated = await RequireCampaignDraft(project, input.CampaignId);
                return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_DRAFT_SAVED.GetAPIResult(await CampaignDraftView(project, updated, ReadCampaignSettings(project.Id), null, true));
            });

        /// <summary>
        /// Throws DATA_NOT_VALID when there are more than 5 ads, so 6 ads fail before any media
        /// lookup. Each non-null MediaId must parse as a Guid and be a key in the draft's media
        /// map; ads without a MediaId are skipped.
        /// </summary>
        private async Task CheckDraftMediaIds(ProjectScope project, Models.CampaignDraftSpec draft)
        {
            if ((draft.Ads?.Count ?? 0) > 5) throw Fail(ErrorCodes.Get().AdsManagerApp().DATA_NOT_VALID, $"At most {5} ads");
            var media = await DraftMedia(project, draft);
            foreach (var id in (draft.Ads ?? new()).Select(ad => ad.MediaId).Where(id => id != null))
            {
                if (!Guid.TryParse(id, out var assetId) || !media.ContainsKey(assetId)) throw Fail(ErrorCodes.Get().AdsManagerApp().MEDIA_NOT_FOUND, id);
            }
        }

        /// <summary>
        /// Needs only project resolution; unlike the editing handlers, there is no drafter or
        /// approver check.
        /// </summary>
        public Task<Abstractions.Core.APIResult> GetCampaignDraft(object? obj)
            => Run(nameof(GetCampaignDraft), async () =>
            {
                var input = AdsManagerJson.Read<Models.CampaignRefModel>(obj) ?? new();
                var project = await RequireProject(input.ProjectId, false);
                var row = await RequireCampaignDraft(project, input.CampaignId);
                return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_LOADED.GetAPIResult(await CampaignDraftView(project, row, ReadCampaignSettings(project.Id), null, true));
            });

        public Task<Abstractions.Core.APIResult> ListCampaignDrafts(object? obj)
            => Run(nameof(ListCampaignDrafts), async () =>
            {
                var input = AdsManagerJson.Read<Models.ListCampaignDraftsModel>(obj) ?? new();
                var project = await RequireProject(input.ProjectId, false);
                var settings = ReadCampaignSettings(project.Id);
                // Requested states are trimmed and upper-cased, so " draft" matches DRAFT. An
                // empty or missing list applies no filter.
                var states = (input.States ?? new()).Select(state => state.Trim().ToUpperInvariant()).ToHashSet();
                // Only rows whose Origin is OBROVIK are listed.
                var all = await Query("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", new List<DatabaseQuerySearchItem> { InProject(project), Eq("Origin", "OBROVIK") });
                // Sorted newest first by UpdatedOn, falling back to CreatedOn when UpdatedOn does
                // not convert to a date.
                var rows = all.Where(row => states.Count == 0 || states.Contains(CampaignState(row))).OrderByDescending(row => AdsManagerJson.ToDate(AdsManagerJson.Get(row, "UpdatedOn")) ?? AdsManagerJson.ToDate(AdsManagerJson.Get(row, "CreatedOn"))).ToList();
                // User ids from the three actor columns of every row are collected and
                // de-duplicated for a single lookup. The single-row handlers pass null instead of
                // this map.
                var users = await UsersByIds(rows.SelectMany(row => new[] { "RequestedBy", "ApprovedBy", "RejectedBy" }.Select(column => AdsManagerJson.ToGuid(AdsManagerJson.Get(row, column)))).Where(id => id.HasValue).Select(id => id!.Value).Distinct());
                var views = new List<Dictionary<string, object?>>();
                // Views are built one at a time, awaiting each before the next.
                foreach (var row in rows) views.Add(await CampaignDraftView(project, row, settings, users, false));
                var result = new Dictionary<string, object?> { ["Campaigns"] = views };
                result["Context"] = await CampaignContext(project, settings);
                return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_DRAFTS_LOADED.GetAPIResult(result);
            });

        public Task<Abstractions.Core.APIResult> RequestCampaignApproval(object? obj)
            => Run(nameof(RequestCampaignApproval), async () =>
            {
                var input = AdsManagerJson.Read<Models.RequestCampaignApprovalModel>(obj) ?? new();
                var project = await RequireProject(input.ProjectId, false);
                await RequireCampaignDrafter();
                var row = await RequireCampaignDraft(project, input.CampaignId);
                var state = CampaignState(row);
                // A request can start from DRAFT, REJECTED or FAILED. A pending or queued campaign
                // cannot be requested again.
                if (state != "DRAFT" && state != "REJECTED" && state != "FAILED") throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_NOT_EDITABLE, state);
                var settings = ReadCampaignSettings(project.Id);
                var currency = await AccountCurrency(project);
                // A null account currency means the account has not been synced, and the request
                // is refused.
                if (currency == null) throw Fail(ErrorCodes.Get().AdsManagerApp().ACCOUNT_NOT_SYNCED);
                // A stale currency is written first and the row is reloaded, so validation and
                // hashing see the stored current currency. ApproveCampaign later compares the two
                // again.
                if (Text(row, "Currency") != currency) { await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(row), new() { ["Currency"] = currency }); row = await RequireCampaignDraft(project, input.CampaignId); }
                // Any problem found by CheckCampaignRow stops the request before the state
                // changes.
                ThrowIfProblems(await CheckCampaignRow(project, row, settings));
                // The stored hash is what ApproveCampaign recomputes and compares against.
                var hash = CampaignHash(row);
                var note = Blank(input.Note);
                // Earlier rejection and failure details are cleared along with the state change.
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(row), new()
                {
                    ["State"] = "PENDING_APPROVAL", ["ContentHash"] = hash,
                    ["RequestedBy"] = project.UserId, ["RequestedAt"] = DateTime.UtcNow, ["RequestNote"] = note,
                    ["RejectedBy"] = null, ["RejectedAt"] = null, ["RejectionReason"] = null, ["FailureReason"] = null
                });
                await AuditCampaign(project.Id, RowId(row), "REQUEST_APPROVAL", state, "PENDING_APPROVAL", hash, project.UserId, note);
                var updated = await RequireCampaignDraft(project, input.CampaignId);
                // Approvers are notified only after the update, with the reloaded row.
                await NotifyCampaignApprovers(project, settings, updated, note);
                return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_APPROVAL_REQUESTED.GetAPIResult(await CampaignDraftView(project, updated, settings, null, false));
            });

        public Task<Abstractions.Core.APIResult> ApproveCampaign(object? obj)
            => Run(nameof(ApproveCampaign), async () =>
            {
                var input = AdsManagerJson.Read<Models.ApproveCampaignModel>(obj) ?? new();
                var project = await RequireProject(input.ProjectId, false);
                await RequireCampaignApprover();
                var row = await RequireCampaignDraft(project, input.CampaignId);
                var state = CampaignState(row);
                // Only a pending request can be approved.
                if (state != "PENDING_APPROVAL") throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_NOT_EDITABLE, state);
                var settings = ReadCampaignSettings(project.Id);
                // A missing RequestedBy becomes Guid.Empty, which is stored as null in the
                // approval record.
                var requested = AdsManagerJson.ToGuid(AdsManagerJson.Get(row, "RequestedBy")) ?? Guid.Empty;
                // Approving your own request fails unless AllowSelfApproval is set and the caller
                // is a project manager. IsProjectManager is awaited only when the setting is on.
                if (requested == project.UserId && !(settings.AllowSelfApproval && await IsProjectManager())) throw Fail(ErrorCodes.Get().AdsManagerApp().SELF_APPROVAL_NOT_ALLOWED);
                var requestedHash = Text(row, "ContentHash") ?? "";
                if (string.IsNullOrWhiteSpace(input.ContentHash)) throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, nameof(input.ContentHash));
                // Three checks must all pass: a hash was stored, the row still hashes to it, and
                // the caller's hash matches it after trimming, ignoring case. For example, " AB12
                // " against a stored "ab12" passes.
                if (requestedHash.Length == 0 || CampaignHash(row) != requestedHash || !string.Equals(input.ContentHash.Trim(), requestedHash, StringComparison.OrdinalIgnoreCase)) throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_CONTENT_CHANGED);
                // A change in the account currency since the request is treated as changed
                // content.
                if (await AccountCurrency(project) != Text(row, "Currency")) throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_CONTENT_CHANGED);
                // The row is validated again at approval time, with the current settings.
                ThrowIfProblems(await CheckCampaignRow(project, row, settings));
                var now = DateTime.UtcNow;
                // The payload snapshot is taken from the normalized draft stored on the row, not
                // from the caller's input.
                var draft = NormalizeDraft(DraftOf(row));
                // The approval record keeps the approved hash, both as payload and as
                // IdempotencyKey.
                await Insert("OBROVIK_APP_ADS_MANAGER_APPROVALS", new()
                {
                    ["Project"] = project.Id, ["EntityType"] = "CAMPAIGN", ["EntityId"] = RowId(row),
                    ["Action"] = "LAUNCH",
                    ["Payload"] = AdsManagerJson.Serialize(new { ContentHash = requestedHash, Name = draft.Name, BudgetType = draft.BudgetType, BudgetMinorUnits = MinorUnits(draft.Budget), Currency = Text(row, "Currency"), StartAt = draft.StartAt, EndAt = draft.EndAt }),
                    ["RequestedBy"] = requested == Guid.Empty ? null : (object)requested,
                    ["ApprovedBy"] = project.UserId, ["ApprovedAt"] = now,
                    ["Status"] = "APPROVED", ["IdempotencyKey"] = requestedHash
                }, project.UserId);
                // The launch retry fields are reset, so a campaign that failed earlier starts its
                // attempts from zero.
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(row), new()
                {
                    ["State"] = "LAUNCH_QUEUED", ["ApprovedBy"] = project.UserId, ["ApprovedAt"] = now,
                    ["LaunchAttempts"] = 0, ["NextAttemptAt"] = null, ["FailureReason"] = null
                });
                await AuditCampaign(project.Id, RowId(row), "APPROVE", state, "LAUNCH_QUEUED", requestedHash, project.UserId);
                // Called only after the LAUNCH_QUEUED state and its audit entry are stored.
                StartLaunchesSoon();
                var updated = await RequireCampaignDraft(project, input.CampaignId);
                return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_APPROVED.GetAPIResult(await CampaignDraftView(project, updated, settings, null, false));
            });

        public Task<Abstractions.Core.APIResult> RejectCampaign(object? obj)
            => Run(nameof(RejectCampaign), async () =>
            {
                var input = AdsManagerJson.Read<Models.RejectCampaignModel>(obj) ?? new();
                var project = await RequireProject(input.ProjectId, false);
                await RequireCampaignApprover();
                var row = await RequireCampaignDraft(project, input.CampaignId);
                var state = CampaignState(row);
                // Like approval, rejection is allowed only from PENDING_APPROVAL.
                if (state != "PENDING_APPROVAL") throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_NOT_EDITABLE, state);
                var reason = input.Reason?.Trim() ?? "";
                // A reason that is missing or only whitespace is refused.
                if (reason.Length == 0) throw Fail(ErrorCodes.Get().AdsManagerApp().REJECTION_REASON_REQUIRED);
                // ContentHash and the request fields are kept, so the audit entry records which
                // hash was rejected.
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(row), new()
                {
                    ["State"] = "REJECTED", ["RejectedBy"] = project.UserId,
                    ["RejectedAt"] = DateTime.UtcNow, ["RejectionReason"] = reason
                });
                await AuditCampaign(project.Id, RowId(row), "REJECT", state, "REJECTED", Text(row, "ContentHash"), project.UserId, reason);
                var updated = await RequireCampaignDraft(project, input.CampaignId);
                return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_REJECTED.GetAPIResult(await CampaignDraftView(project, updated, ReadCampaignSettings(project.Id), null, false));
            });

        public Task<Abstractions.Core.APIResult> CancelCampaignDraft(object? obj)
            => Run(nameof(CancelCampaignDraft), async () =>
            {
                var input = AdsManagerJson.Read<Models.CampaignRefModel>(obj) ?? new();
                var project = await RequireProject(input.ProjectId, false);
                await RequireCampaignDrafter();
                var row = await RequireCampaignDraft(project, input.CampaignId);
                var state = CampaignState(row);
                // CampaignStates.Cancellable decides which states may be cancelled.
                if (!CampaignStates.Cancellable.Contains(state)) throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_NOT_EDITABLE, state);
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(row), new() { ["State"] = "CANCELLED" });
                await AuditCampaign(project.Id, RowId(row), "CANCEL", state, "CANCELLED", Text(row, "ContentHash"), project.UserId);
                var updated = await RequireCampaignDraft(project, input.CampaignId);
                return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_CANCELLED.GetAPIResult(await CampaignDraftView(project, updated, ReadCampaignSettings(project.Id), null, false));
            });

        public Task<Abstractions.Core.APIResult> PauseCampaign(object? obj)
            => Run(nameof(PauseCampaign), async () =>
            {
                var input = AdsManagerJson.Read<Models.SetCampaignStatusModel>(obj) ?? new();
                var project = await RequireProject(input.ProjectId, false);
                // Either the drafting or the approving policy is enough to pause.
                if (!await IsPolicyAllowed(DraftCampaignsAction) && !await IsPolicyAllowed(ApproveCampaignsAction)) throw Fail(ErrorCodes.Get().AdsManagerApp().CAMPAIGN_DRAFT_NOT_ALLOWED);
                // Looks the row up by the platform campaign id, not by the draft CampaignId.
                var row = await RequireMetaCampaign(project, input.MetaCampaignId);
                // The platform call comes before the local update, so if it throws, no local
                // change or audit entry is made.
                await RequireClient(project).Post(Text(row, "MetaCampaignId")!, new Dictionary<string, string> { ["status"] = "PAUSED" });
                await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", RowId(row), new() { ["Status"] = "PAUSED", ["MetaStatus"] = "PAUSED" });
                // The row is not reloaded, so the audit's from-state is the MetaStatus from before
                // the pause.
                await AuditCampaign(project.Id, RowId(row), "PAUSE", Text(row, "MetaStatus"), "PAUSED", null, project.UserId, Blank(input.Note));
                // The response is built from constants without reading the row again.
                return SuccessCodes.Get().AdsManagerApp().CAMPAIGN_PAUSED.GetAPIResult(new Dictionary<string, object?> { ["MetaCampaignId"] = Text(row, "MetaCampaignId"), ["MetaStatus"] = "PAUSED" });
            });
    }
}
