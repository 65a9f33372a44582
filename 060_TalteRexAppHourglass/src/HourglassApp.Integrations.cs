/*
 * Serves a chat add-on's share flow for work items, plus the organization scoping that other
 * actions rely on. GetNexusShareTargets asks the add-on for the caller's channels and identity,
 * keeps only places the caller can post, and names direct messages by their other participants.
 * ShareToNexus checks again that the item is visible before it sends a card. The active
 * organization and its project ids are resolved once and kept on HttpContext.Items for the rest of
 * the request, and the tenant checks, the cache key and the membership helpers build on them.
 * Webhook handling maps site-specific fields to headers, lets the source control provider parse
 * the delivery, records pushes under PushLock and then reports a status line.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Hourglass.Extensions;
using TalteRex.App.Hourglass.Models;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.SourceControl;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;
using GetRecordsModel = TalteRex.Abstractions.Providers.Database.GetRecordsModel;

namespace TalteRex.App.Hourglass
{
    public partial class HourglassApp : TalteRexAppBase, IHourglassApp
    {
        /// <summary>
        /// Lists where a card can be posted, returning Available plus Conversations. When the
        /// add-on is missing or CheckOnly is set, it answers with an empty list without calling the
        /// add-on, so availability can be checked without listing channels. A JSON shape error
        /// while reading channels throws and ends in the generic error result.
        /// </summary>
        public async Task<APIResult> GetNexusShareTargets(object? obj)
        {
            try
            {
                // A null or unreadable payload falls back to a default model rather than failing.
                var input = ActionHelper.DeserializeSingleValue<GetNexusShareTargetsModel>(obj)
                    ?? new GetNexusShareTargetsModel();
                var installed = NexusInstalled();
                if (!installed || input.CheckOnly)
                    return new APIResult
                    {
                        Success = true,
                        Data = new { Available = installed, Conversations = new List<NexusShareTarget>() }
                    };

                var channels = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = NexusGetChannels,
                    Data = new { IncludeBrowsable = false }
                }, null);
                // A failed channel listing is passed back unchanged, carrying the add-on's own
                // error.
                if (!channels.Success)
                    return channels;

                var me = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = NexusGetMe
                }, null);
                // If the identity lookup fails, meId stays empty and no participant matches it.
                // Every DM is then named after all of its participants, the caller included.
                var meId = me.Success && me.Data != null
                    ? JsonSerializer.SerializeToElement(me.Data).GetProperty("Id").ToString()
                    : "";

                var targets = new List<NexusShareTarget>();
                var data = JsonSerializer.SerializeToElement(channels.Data);
                foreach (var ch in data.EnumerateArray())
                {
                    // A channel counts only when IsMember is present and true and IsArchived is
                    // absent or false. OwnersOnlyPost counts only as a literal JSON true, and a
                    // missing or non-string Role reads as empty.
                    var member = ch.TryGetProperty("IsMember", out var isMemberEl) && isMemberEl.GetBoolean();
                    var archived = ch.TryGetProperty("IsArchived", out var archivedEl) && archivedEl.GetBoolean();
                    var ownersOnlyPost = ch.TryGetProperty("OwnersOnlyPost", out var onlyEl)
                        && onlyEl.ValueKind == JsonValueKind.True;
                    var role = ch.TryGetProperty("Role", out var roleEl) && roleEl.ValueKind == JsonValueKind.String
                        ? roleEl.GetString() ?? ""
                        : "";
                    if (!member || archived) continue;
                    if (ownersOnlyPost && role != "owner") continue; // read-only channel for this member

                    // A missing Kind defaults to "channel". Only a "dm" with a Participants array
                    // gets a name built from participants; every other entry, including a dm
                    // without that array, is shown as "#" plus its Name.
                    var kind = ch.TryGetProperty("Kind", out var kindEl) ? kindEl.GetString() ?? "channel" : "channel";
                    var name = (ch.GetProperty("Name").GetString() ?? "");
                    if (kind == "dm" && ch.TryGetProperty("Participants", out var participantsEl)
                        && participantsEl.ValueKind == JsonValueKind.Array)
                    {
                        // A DM has no name of its own, so describe it by who is in it (not me).
                        var participants = participantsEl.EnumerateArray().ToList();
                        // Example: the participants are the caller (id A), one with DisplayName
                        // "Bo", and one with a blank DisplayName and Username "cy"; removing A
                        // gives "Bo, cy". A DM holding only the caller leaves no others, so the
                        // full list is used and the caller's own name shows.
                        var others = participants.Where(p => p.GetProperty("UserId").ToString() != meId).ToList();
                        name = string.Join(", ", (others.Count > 0 ? others : participants).Select(p =>
                            p.TryGetProperty("DisplayName", out var shown) && !string.IsNullOrWhiteSpace(shown.GetString())
                                ? shown.GetString()
                                : p.GetProperty("Username").GetString()));
                    }
                    else name = "#" + name;
                    // Id must be a GUID string. Otherwise GetGuid throws, and the whole listing
                    // returns the generic error instead of skipping that entry.
                    var id = ch.GetProperty("Id").GetGuid();
                    targets.Add(new NexusShareTarget
                    {
                        Id = id,
                        Name = name,
                        Kind = kind
                    });
                }

                // Sorting on Kind == "dm" puts channels (false) before DMs (true), and names sort
                // case-insensitively within each group. For example, "#general", dm "Bo" and
                // "#Alpha" come out as "#Alpha", "#general", "Bo".
                return new APIResult
                {
                    Success = true,
                    Data = new
                    {
                        Available = true,
                        Conversations = targets.OrderBy(t => t.Kind == "dm").ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList()
                    }
                };
            }
            catch (TalteRexException ex)
            {
                // Known workspace errors keep their own code; anything else becomes the generic
                // error carrying the exception message.
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Posts one work-item card to a conversation. Checks run in order: add-on installed,
        /// required fields present, item id a GUID the caller can see, and the item record present.
        /// Only then is the add-on's share action called, and its result is returned as is.
        /// </summary>
        public async Task<APIResult> ShareToNexus(object? obj)
        {
            try
            {
                var input = ActionHelper.DeserializeSingleValue<ShareToNexusModel>(obj) ?? new ShareToNexusModel();
                if (!NexusInstalled())
                    return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Nexus is not installed");
                // A ChannelId of Guid.Empty counts as missing, as do a blank ItemId or Title;
                // Comment, Subtitle, Icon, Fields and Data are optional.
                if (string.IsNullOrWhiteSpace(input.ItemId) || input.ChannelId == Guid.Empty || string.IsNullOrWhiteSpace(input.Title))
                    return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Missing item, conversation or title");

                // The item must exist and be visible to the caller — this is what stops
                // sharing a guessed Guid to someone else's conversation.
                if (!Guid.TryParse(input.ItemId, out var itemGuid) || !await CanSeeWorkItem(itemGuid))
                    return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Item not found");

                // Reads the work item by Id with a case-insensitive match. An unsuccessful read, a
                // non-array result or an empty array all give the same "Item not found" as a
                // visibility failure, so the caller cannot tell these cases apart.
                var item = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_HOURGLASS_WORK_ITEMS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem { Name = "Id", Condition = AttributeCondition.Equal, Value = input.ItemId, CaseSensitive = false }
                        },
                        SelectSettings = new SelectSettings()
                    }
                }, null);
                if (!item.Success || item.Data == null
                    || JsonSerializer.SerializeToElement(item.Data).ValueKind != JsonValueKind.Array
                    || JsonSerializer.SerializeToElement(item.Data).GetArrayLength() == 0)
                    return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Item not found");

                // Builds the in-app path with both segments escaped. For ProjectId "p 1" and item
                // "42" it gives "/app/hourglass/project/p%201/work-items/42"; a null ProjectId
                // leaves that segment empty.
                string Url(string item) => "/app/hourglass/project/" + Uri.EscapeDataString(input.ProjectId ?? "")
                    + "/work-items/" + Uri.EscapeDataString(item);

                // For a work item card the viewer builds its own in-app route, so this
                // is a fallback for renderers that just open the link.
                var request = _contextAccessor?.HttpContext?.Request;
                // With no current request the card URL stays relative; otherwise it is prefixed
                // with the request's scheme and host.
                var baseUrl = request != null ? $"{request.Scheme}://{request.Host}" : "";

                // The add-on's result is returned unchanged. Fields and Data are sent as empty
                // collections when absent, and the card is tagged Kind "workitem" with a fixed
                // Source and SourceApp.
                return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = NexusShare,
                    Data = new
                    {
                        ChannelId = input.ChannelId,
                        Comment = input.Comment,
                        Card = new
                        {
                            Source = "Hourglass",
                            Title = input.Title,
                            Url = baseUrl + Url(input.ItemId),
                            Subtitle = input.Subtitle,
                            Icon = input.Icon,
                            Fields = input.Fields ?? new List<NexusCardField>(),
                            Kind = "workitem",
                            Data = input.Data ?? new Dictionary<string, string>(),
                            SourceApp = "OBROVIK_APP_HOURGLASS"
                        }
                    }
                }, null);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Resolves the caller's user id through the authentication provider. A missing request
        /// sends an empty ClaimsPrincipal, and a failed call or a Data value that is not a boxed
        /// Guid yields Guid.Empty instead of throwing.
        /// </summary>
        private async Task<Guid> NexusCurrentUserId()
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetUserId,
                Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() }
            }, null);
            return result.Success && result.Data is Guid id ? id : Guid.Empty;
        }

        /// <summary>
        /// Returns the caller's active organization with at most one successful provider call per
        /// request: the first success is stored under ActiveOrganizationItemKey and later calls
        /// read it back. A failure is never cached, so each call retries and throws again.
        /// </summary>
        private async Task<OrganizationSummary> ActiveOrganizationAsync()
        {
            var context = _contextAccessor?.HttpContext;
            if (context?.Items.TryGetValue(ActiveOrganizationItemKey, out var cached) == true
                && cached is OrganizationSummary resolved)
                return resolved;

            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetActiveOrganization
            }, null);
            var organization = result.Success ? ActionHelper.DeserializeSingleValue<OrganizationSummary>(result.Data) : null;
            // An unsuccessful call, unreadable data or an empty Id all throw. The provider's
            // NOT_ORGANIZATION_MEMBER code is kept, and every other failure becomes
            // ORGANIZATION_REQUIRED.
            if (organization == null || organization.Id == Guid.Empty)
                throw new TalteRexException(result.ErrorCode == AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).NOT_ORGANIZATION_MEMBER.Code
                    ? AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).NOT_ORGANIZATION_MEMBER
                    : AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_REQUIRED);
            // Without an HttpContext nothing is cached, and every call goes back to the provider.
            if (context != null) context.Items[ActiveOrganizationItemKey] = organization;
            return organization;
        }

        private async Task<Guid> ActiveOrganizationIdAsync()
            => (await ActiveOrganizationAsync()).Id;

        /// <summary>
        /// The project ids owned by the active organization. Stored on
        /// <c>HttpContext.Items</c> as a per-request query scope: callers outside project
        /// context (user search, the user directory) intersect through this without taking
        /// the organization as a per-action argument.
        /// Reset it with <see cref="ResetOrganizationProjects"/> if the organization can
        /// change mid-request.
        /// </summary>
        private async Task<HashSet<Guid>> OrganizationProjectIds()
        {
            var context = _contextAccessor?.HttpContext;
            if (context?.Items.TryGetValue(OrganizationProjectsItemKey, out var cached) == true
                && cached is HashSet<Guid> resolved)
                return resolved;

            // Resolving the organization may throw; the exception propagates and no project set is
            // cached.
            var organizationId = await ActiveOrganizationIdAsync();
            var filters = new List<DatabaseQuerySearchItem> { Filter("Organization", organizationId) };
            var result = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_PROJECTS", filters);
            // Projects whose Id cannot be read as a GUID are dropped. An organization with no
            // projects produces an empty set, which is cached like any other, so later calls in
            // the same request do not query again.
            var projectIds = EnumerateRecords(result.Success ? result.Data : null)
                .Select(project => TryGetRecordGuid(project, "Id", out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToHashSet();
            if (context != null) context.Items[OrganizationProjectsItemKey] = projectIds;
            return projectIds;
        }

        /// <summary>Invalidates the cached <see cref="OrganizationProjectIds"/> resolution.</summary>
        private void ResetOrganizationProjects()
        {
            // Only the project set is dropped. The organization cached under
            // ActiveOrganizationItemKey stays, so the next OrganizationProjectIds call queries
            // projects again for that same organization.
            _contextAccessor?.HttpContext?.Items.Remove(OrganizationProjectsItemKey);
        }

        /// <summary>
        /// The organization a project belongs to, read from its <c>Organization</c> column.
        /// </summary>
        private async Task<Guid> OrganizationOfProject(Guid projectId)
        {
            // Guid.Empty skips the lookup. A missing project and a project without a readable
            // Organization value both return Guid.Empty.
            var project = projectId == Guid.Empty ? null : await GetRecord("OBROVIK_APP_HOURGLASS_PROJECTS", projectId);
            return project != null && TryGetRecordGuid(project, "Organization", out var id) ? id : Guid.Empty;
        }

        private async Task<bool> IsOrganizationMember(Guid organizationId, Guid userId)
        {
            // Asks the authentication provider, which keeps the organization memberships; the
            // answer is not cached.
            var member = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().IsOrganizationMember,
                Data = new IsOrganizationMemberModel { OrganizationId = organizationId, UserId = userId }
            }, null);
            return member.Success && member.Data is true;
        }

        /// <summary>
        /// A create must land in the tenant the caller is acting in. Organization-owned
        /// collections carry the tenant directly (checked against the active organization);
        /// project-scoped collections defer to the project's access check instead.
        /// </summary>
        private async Task<bool> IsInActiveOrganization(string collection, Dictionary<string, object?> record)
        {
            // Collections not in OrganizationCollections always pass here. For the rest, the
            // record's Organization must be a GUID equal to the active one; a missing value fails
            // without resolving the active organization, because && stops first.
            if (!OrganizationCollections.Contains(collection)) return true;
            return TryGetRecordGuid(record, "Organization", out var organizationId)
                && organizationId == await ActiveOrganizationIdAsync();
        }

        /// <summary>
        /// Keys the user directory per organization as "{UsersCacheKey}:{organization id}", so one
        /// tenant's cached directory is not served to another. It throws like
        /// ActiveOrganizationAsync when no organization is active.
        /// </summary>
        private async Task<string> UserDirectoryCacheKey()
            => $"{UsersCacheKey}:{await ActiveOrganizationIdAsync()}";

        public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
        {
            // Isolation is declared on every update call, before any script runs.
            await DeclareIsolationAsync(componentContext);

            // The versions are listed in ascending order, and each one is handed to
            // RunInstallUpdateScript with the same componentContext.
            return await UpdateScriptRange.RunAsync(
                currentVersion,
                targetVersion,
                new[]
                {
                    "0.0.25",
                    "0.0.26",
                },
                version => RunInstallUpdateScript(componentContext, version));
        }

        /// <summary>
        /// Ignores its arguments and runs the workspace migration. A null or empty Error counts as
        /// success and is reported as DATA_HAS_BEEN_FETCHED; any other text becomes the app's
        /// GENERIC error with that text.
        /// </summary>
        public async Task<APIResult> SetupOrganizations(object obj, ActionCallerContext caller)
        {
            var outcome = await WorkspaceMigration.RunAsync(_componentContext.Actions, _logger);
            return string.IsNullOrEmpty(outcome.Error)
                ? SuccessCodesExtensions.GetAPIResult(
                    HourglassAppSuccessCodeExtension.HourglassApp(SuccessCodes.Get()).DATA_HAS_BEEN_FETCHED)
                : ErrorCodesExtensions.GetAPIResult(HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).GENERIC, outcome.Error);
        }

        public async Task<APIResult> RunInstallUpdateScript(
            IComponentContext componentContext,
            string version)
        {
            // 0.0.25 adds and backfills the Organization column on OrganizationCollections, the
            // column that the tenant checks in this class read, and 0.0.26 makes attachments
            // private. Any other version returns VERSION_UPDATED, so versions with no script still
            // succeed.
            switch (version)
            {
                case "0.0.25":
                    return await OrganizationColumnMigration.AddAndBackfillAsync(
                        componentContext.Actions,
                        componentContext.Environment,
                        OrganizationCollections);
                case "0.0.26":
                    return await MakeAttachmentsPrivateAsync(componentContext);
                default:
                    return SuccessCodesExtensions.GetAPIResult(
                        CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED);
            }
        }

        /// <summary>
        /// Receives a push event sent by a connected GitHub, GitLab or Bitbucket repository.
        /// </summary>
        public async Task<APIResult> HandleSourceControlWebhook(object obj)
        {
            // The site is resolved before the try block. An unrecognised delivery is rejected
            // without calling any provider.
            var request = ActionHelper.DeserializeSingleValue<SourceControlWebhookModel>(obj) ?? new SourceControlWebhookModel();
            var delivery = IdentifySite(request);
            if (delivery == null)
                return ErrorCodesExtensions.GetAPIResult(
                    SourceControlErrorCodeExtension.SourceControl(ErrorCodes.Get()).WEBHOOK_EVENT_PAYLOAD_INVALID,
                    "Unknown source control site.");

            try
            {
                var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = SourceControlProviderActionsExtension.SourceControl(ProviderActionsExtension.Provider(Actions.Get())).ReadWebhook,
                    Data = new ReadWebhookModel
                    {
                        Site = delivery.Value.Site,
                        Payload = request.Payload ?? string.Empty,
                        Headers = delivery.Value.Headers
                    }
                }, null);
                // Any failure other than ACTION_NOT_FOUND is returned exactly as the provider gave
                // it.
                if (!result.Success)
                {
                    // No source control provider is installed to read this delivery.
                    if (result.ErrorCode == "ACTION_NOT_FOUND")
                        return ErrorCodesExtensions.GetAPIResult(
                            SourceControlErrorCodeExtension.SourceControl(ErrorCodes.Get()).WEBHOOK_EVENT_PAYLOAD_INVALID,
                            "The Source Control provider is not installed.");
                    return result;
                }

                var sourceResult = ConvertData<SourceControlWebhookResult>(result.Data);
                if (sourceResult == null)
                    return ErrorCodesExtensions.GetAPIResult(
                        SourceControlErrorCodeExtension.SourceControl(ErrorCodes.Get()).WEBHOOK_EVENT_PAYLOAD_INVALID,
                        "Unreadable result from the Source Control provider.");

                // Deliveries that are not pushes, or pushes with no Push data, still succeed with
                // Added 0. The message is the provider's Reason, or else the kind's name.
                if (sourceResult.Kind != SourceControlWebhookKind.Push || sourceResult.Push == null)
                    return new APIResult { Success = true, Message = sourceResult.Reason ?? sourceResult.Kind.ToString(), Data = new { Added = 0 } };

                // RecordPush runs only while PushLock is held. The finally releases the lock even
                // when RecordPush throws, so a failed push does not leave later deliveries
                // waiting.
                await PushLock.WaitAsync();
                PushOutcome outcome;
                try { outcome = await RecordPush(sourceResult.Push); }
                finally { PushLock.Release(); }

                // The status is reported after the lock is released, so reporting does not hold
                // back other pushes. A reporting failure is swallowed inside ReportPushOutcome and
                // does not change the answer.
                await ReportPushOutcome(delivery.Value.Site, sourceResult.Push, outcome);
                return new APIResult { Success = true, Data = new { Added = outcome.Added } };
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions are logged; workspace exceptions return their own
                // result without a log entry.
                _logger.LogWarning(ex, "Source control webhook failed");
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, ex.Message);
            }
        }

        /// <summary>
        /// Maps the flattened webhook fields back to the header names each site uses, and returns
        /// the site with those headers, or null when no event field is set. Event fields are
        /// checked GitHub first, then GitLab, then Bitbucket, so a payload with several set is
        /// treated as the first match.
        /// </summary>
        private static (string Site, Dictionary<string, string> Headers)? IdentifySite(SourceControlWebhookModel input)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Blank values are skipped, so an absent signature or token is left out rather than
            // sent empty; header keys compare case-insensitively.
            void header(string name, string? value) { if (!string.IsNullOrWhiteSpace(value)) headers[name] = value!; }
            header("Content-Type", input.ContentType);

            if (!string.IsNullOrWhiteSpace(input.GitHubEvent))
            {
                // Example: GitHubEvent "push" with no signature gives X-GitHub-Event and
                // X-GitHub-Delivery, plus Content-Type when one was supplied.
                header("X-GitHub-Event", input.GitHubEvent);
                header("X-GitHub-Delivery", input.GitHubDelivery);
                header("X-Hub-Signature-256", input.GitHubSignature);
                return ("GitHub", headers);
            }
            if (!string.IsNullOrWhiteSpace(input.GitLabEvent))
            {
                header("X-Gitlab-Event", input.GitLabEvent);
                header("X-Gitlab-Event-UUID", input.GitLabDelivery);
                header("X-Gitlab-Token", input.GitLabToken);
                return ("GitLab", headers);
            }
            if (!string.IsNullOrWhiteSpace(input.BitbucketEvent))
            {
                header("X-Event-Key", input.BitbucketEvent);
                header("X-Request-UUID", input.BitbucketDelivery);
                header("X-Hub-Signature", input.BitbucketSignature);
                return ("Bitbucket", headers);
            }
            return null;
        }

        /// <summary>
        /// Records the outcome against the connection it arrived on, so the settings screen
        /// can show a delivery history rather than only the latest state. Best effort: a
        /// failure here must not change how the delivery is answered.
        /// </summary>
        private async Task ReportPushOutcome(string site, SourceControlPushEvent push, PushOutcome outcome)
        {
            // Picks one of three status lines. With 3 commits, 2 referencing and 1 added it gives
            // "Push: 3 commit(s), 1 recorded"; with 3 commits and none referencing it gives the
            // "none mention" line; an unlinked repository is named by its FullName.
            var status = !outcome.Linked
                ? "Push: " + push.Repository.FullName + " is not linked to a project"
                : outcome.Referencing == 0
                    ? $"Push: {outcome.Commits} commit(s), none mention OBROVIK#"
                    : $"Push: {outcome.Commits} commit(s), {outcome.Added} recorded";
            // Exceptions from the report are logged with the delivery id and swallowed. A
            // non-successful result from ReportDelivery is not inspected.
            try
            {
                await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = SourceControlProviderActionsExtension.SourceControl(ProviderActionsExtension.Provider(Actions.Get())).ReportDelivery,
                    Data = new ReportDeliveryModel
                    {
                        Site = site,
                        ConnectionId = push.ConnectionId,
                        Status = status
                    }
                }, null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not report delivery status for {DeliveryId}", push.DeliveryId);
            }
        }
    }
}
