/*
 * Handles organization invitations, the organization directory, seat limits and plan or billing
 * state for the identity plugin. Stored rows arrive as dictionaries keyed by column name and are
 * read through the TextOf, IdOf, FlagOf and DateOf helpers. Accepting an invitation and the invite
 * gate in PlanRefusesInviteAsync both ask IsOrganizationFullAsync whether the organization is
 * full, which compares member counts with the MaxMembers entitlement. Each public method catches
 * exceptions itself and turns them into an APIResult error instead of throwing. The directory
 * listing and plan changes also require an instance-level capability for the signed-in user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    // ─────────────────────────────────────────────
    // ORGANIZATIONS AND MEMBERSHIPS
    // ─────────────────────────────────────────────

    /// <summary>Details of a pending organization invitation, looked up by its token.</summary>
    public async Task<APIResult> GetOrganizationInvitation(OrganizationInvitationTokenModel request)
    {
        try
        {
            // A null request passes a null token, and an unknown or non-pending token also yields
            // null, so both end in INVITATION_NOT_VALID.
            Dictionary<string, object?>? invitation = await PendingInvitationByTokenAsync(request?.Token);
            if (invitation == null)
            {
                return ErrorCodes.Get().Authentication().INVITATION_NOT_VALID.GetAPIResult();
            }

            Dictionary<string, object?>? organization = await OrganizationByIdAsync(IdOf(invitation, "Organization"));
            string email = TextOf(invitation, "Email");

            // Whether the invited address already has an account.
            List<Dictionary<string, object?>> users = await GetAllUserRecords();
            // Each account's address is normalized before it is compared with the invitation's
            // stored address, which is used as is. AccountExists is true when any account matches.
            bool accountExists = users.Any(u => NormalizeEmail(TextOf(u, "Email")) == email);

            return new APIResult
            {
                Success = true,
                Data = new OrganizationInvitationDetails
                {
                    OrganizationName = TextOf(organization, "Name"),
                    InvitedByName = DisplayNameOf(await GetUserFromDatabase(IdOf(invitation, "InvitedBy"))),
                    MaskedEmail = MaskEmail(email),
                    Role = TextOf(invitation, "Role"),
                    ExpiresOn = DateOf(invitation, "ExpiresOn") ?? DateTime.UtcNow,
                    AccountExists = accountExists,
                },
            };
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged, and their message is returned inside a GENERIC error
            // result.
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Accept a pending organization invitation for the signed-in user. Refused when the
    /// organization has no free seat; on success returns the joined organization with the
    /// invited role.
    /// </summary>
    public async Task<APIResult> AcceptOrganizationInvitation(RespondToOrganizationInvitationModel request)
    {
        try
        {
            (Guid userId, Dictionary<string, object?>? invitation, APIResult? failure) = await InvitationForCurrentUserAsync(request);
            // The helper returns either a failure result or the user and invitation, so invitation
            // is non-null past this check.
            if (failure != null)
            {
                return failure;
            }

            // Accepting produces a membership, so the plan gate applies, counted with
            // memberships only — the accepting user is still a pending invitation and must
            // not count as a seat.
            Guid acceptOrganization = IdOf(invitation!, "Organization");
            // Pending invitations are left out of the count here. With a limit of 5, 4 members and
            // this one pending invitation, 4 >= 5 is false and the accept goes ahead. Counting the
            // invitation as well would give 5 >= 5 and refuse the very seat it reserved.
            if (await IsOrganizationFullAsync(acceptOrganization, countPendingInvitations: false))
            {
                return ErrorCodes.Get().Authentication().MEMBER_LIMIT_REACHED.GetAPIResult();
            }

            // The invitation row is changed only after the seat check passes, and a failed change
            // is returned unchanged.
            APIResult inviteResult = await AcceptInvitationRowAsync(invitation!, userId);
            if (!inviteResult.Success)
            {
                return inviteResult;
            }

            // The organization is read again for the response. Its summary carries the invited
            // role, and Data is null if the organization no longer exists.
            Dictionary<string, object?>? acceptedOrg = await OrganizationByIdAsync(IdOf(invitation!, "Organization"));
            return new APIResult
            {
                Success = true,
                Data = acceptedOrg == null ? null : ToOrganizationSummary(
                    acceptedOrg,
                    TextOf(invitation!, "Role"),
                    null,
                    null),
            };
        }
        catch (TalteRexException ex)
        {
            // Domain exceptions carry their own error result and are returned without logging.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Decline a pending organization invitation for the signed-in user. The update only
    /// touches Pending rows, so a decline cannot resurrect an already accepted or withdrawn
    /// invitation.
    /// </summary>
    public async Task<APIResult> DeclineOrganizationInvitation(RespondToOrganizationInvitationModel request)
    {
        try
        {
            (Guid userId, Dictionary<string, object?>? invitation, APIResult? failure) = await InvitationForCurrentUserAsync(request);
            if (failure != null)
            {
                return failure;
            }

            // The filter also requires Pending status. An invitation that was accepted or
            // withdrawn in the meantime matches no row and is left as it is.
            APIResult declined = await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS", new Dictionary<string, object?> { ["Status"] = InvitationDeclined }, Where(("Id", IdOf(invitation!, "Id")), ("Status", InvitationPending)));

            // A zero-row match is reported as an invalid invitation rather than as the raw update
            // result.
            if (MatchedNothing(declined))
            {
                return ErrorCodes.Get().Authentication().INVITATION_NOT_VALID.GetAPIResult();
            }
            if (declined.Success)
            {
                // The audit event is written only when the update succeeded, and it records the
                // invitee address and the organization id.
                await RecordAuthEventAsync("ORGANIZATION_INVITATION_DECLINED", true, userId, TextOf(invitation!, "Email"), _contextAccessor.HttpContext, null, IdOf(invitation!, "Organization"));
            }
            return declined;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Organization directory, guarded by its own instance-level capability.
    /// </summary>
    public async Task<APIResult> GetAllOrganizations()
    {
        try
        {
            Guid userId = CurrentUserId();
            // A missing signed-in user (empty id) is refused before the capability lookup runs.
            if (userId == Guid.Empty || !await InstanceAccess.HasAsync(_componentContext, userId, "OBROVIK_PROVIDER_AUTHENTICATION_GET_ALL_ORGANIZATIONS", AuthenticationProviderCode))
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            // All memberships are loaded once and counted in memory for each organization, rather
            // than queried per organization.
            List<Dictionary<string, object?>> memberships = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS", null);
            return new APIResult
            {
                Success = true,
                Data = (await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", null))
                    // Shadow organizations are never listed.
                    .Where(o => !FlagOf(o, "IsShadow"))
                    // Default first, then by name.
                    .OrderByDescending(o => FlagOf(o, "IsDefault"))
                    .ThenBy(o => TextOf(o, "Name"), StringComparer.OrdinalIgnoreCase)
                    .Select(o => (object)new
                    {
                        // The role is empty because the listing is not tied to the caller's
                        // membership.
                        Organization = ToOrganizationSummary(o, "", null, null),
                        MemberCount = memberships.Count(m => IdOf(m, "Organization") == IdOf(o, "Id")),
                        CreatedOn = DateOf(o, "CreatedOn"),
                    })
                    .ToList(),
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Refusal for inviting one more member into this organization, or null when the plan
    /// allows it. Pending invitations count as seats.
    /// </summary>
    private async Task<APIResult?> PlanRefusesInviteAsync(Guid organizationId)
    {
        // A plan that doesn't allow invites at all is refused before the member-cap check.
        // No rule = allowed.
        var canInvite = await _obrovikEntitlements.GetEntitlementByCode(CanInviteEntitlement, organizationId);
        // Only a value that parses as boolean false refuses invites; the parse ignores case, so
        // "False" refuses. A missing entitlement or an unparseable value such as "no" allows
        // invites.
        if (bool.TryParse(canInvite?.Value, out bool planAllowsInvites) && !planAllowsInvites)
        {
            return ErrorCodes.Get().Authentication().PLAN_DOES_NOT_ALLOW_INVITES.GetAPIResult();
        }
        // The seat check here counts pending invitations, so invites already sent take seats
        // before they are accepted.
        return await IsOrganizationFullAsync(organizationId, true) ? ErrorCodes.Get().Authentication().MEMBER_LIMIT_REACHED.GetAPIResult() : null;
    }

    /// <summary>
    /// Governed by the organization's MaxMembers entitlement rule (no rule = unlimited;
    /// 0 = no new members allowed).
    /// </summary>
    private async Task<bool> IsOrganizationFullAsync(Guid organizationId, bool countPendingInvitations)
    {
        var limit = await _obrovikEntitlements.GetEntitlementByCode(MaxMembersEntitlement, organizationId);
        // A missing rule, a non-integer value or a negative number all mean no limit.
        if (!int.TryParse(limit?.Value, out int maxMembers) || maxMembers < 0)
        {
            return false; // unbounded, or an unparseable rule that must not brick the org
        }

        int seats = (await MembershipsOfOrganizationAsync(organizationId)).Count;
        if (countPendingInvitations)
        {
            List<Dictionary<string, object?>> invitations = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS", Where(("Organization", organizationId)));
            // With a limit of 5, 3 members and 2 pending invitations, 3 + 2 >= 5 makes the
            // organization full. A limit of 0 is full even with no members, because 0 >= 0.
            return seats + invitations.Count(IsPendingInvitation) >= maxMembers;
        }
        // The >= comparison treats a count equal to the limit as full.
        return seats >= maxMembers;
    }

    /// <summary>
    /// Plan and lock status of an organization.
    /// </summary>
    public async Task<APIResult> GetOrganizationPlan(GetOrganizationPlanModel request)
    {
        try
        {
            // A null request or a missing id is looked up as Guid.Empty.
            Dictionary<string, object?>? organization = await OrganizationByIdAsync(request?.OrganizationId ?? Guid.Empty);
            if (organization == null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_NOT_FOUND.GetAPIResult();
            }

            return await OrganizationPlanResultAsync(organization);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Plan, status, members ordered by join date, locked members, owner and the
    /// default/shadow flags of an organization.
    /// </summary>
    private async Task<APIResult> OrganizationPlanResultAsync(Dictionary<string, object?> organization)
    {
        // JoinedOn is used directly when stored as a DateTime; otherwise its text form is parsed.
        // A failed parse gives DateTime.MinValue, so those rows sort first.
        var members = (await MembershipsOfOrganizationAsync(IdOf(organization, "Id")))
            .Select(m => new
            {
                User = IdOf(m, "User"),
                Role = TextOf(m, "Role"),
                JoinedOn = (m.GetValueOrDefault("JoinedOn") as DateTime?)
                    ?? (DateTime.TryParse(m.GetValueOrDefault("JoinedOn")?.ToString(), out DateTime parsed) ? parsed : DateTime.MinValue),
            })
            // Rows where the user could not be resolved are skipped.
            .Where(m => m.User != Guid.Empty)
            .OrderBy(m => m.JoinedOn)
            .ToList();
        return new APIResult
        {
            Success = true,
            Data = new
            {
                Plan = TextOf(organization, "Plan"),
                PlanStatus = TextOf(organization, "PlanStatus"),
                MemberCount = members.Count,
                Members = members,
                RestrictedMembers = ParseGuidList(TextOf(organization, "RestrictedMembers")),
                Owner = IdOf(organization, "Owner"),
                IsDefault = FlagOf(organization, "IsDefault"),
                IsShadow = FlagOf(organization, "IsShadow"),
            },
        };
    }

    /// <summary>
    /// A blank input, a JSON null literal, for which Deserialize returns null, and malformed JSON
    /// all yield an empty list.
    /// </summary>
    private static List<Guid> ParseGuidList(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<Guid>();
        }
        try
        {
            return JsonSerializer.Deserialize<List<Guid>>(json) ?? new List<Guid>();
        }
        catch (JsonException)
        {
            return new List<Guid>(); // corrupt value -> nobody locked
        }
    }

    /// <summary>
    /// Record billing state by partial update. Plan, PlanStatus and RestrictedMembers are
    /// the columns; anything absent is left untouched.
    /// </summary>
    public async Task<APIResult> SetOrganizationBilling(SetOrganizationBillingModel request)
    {
        try
        {
            Guid organizationId = request?.OrganizationId ?? Guid.Empty;
            // The existence check runs first, so an unknown id returns ORGANIZATION_NOT_FOUND
            // instead of an update that matches nothing.
            if (await OrganizationByIdAsync(organizationId) == null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_NOT_FOUND.GetAPIResult();
            }

            Dictionary<string, object?> values = new();
            // Plan and status are trimmed and upper-cased, so " pro " is stored as "PRO". A null
            // field is skipped, but an empty string is written and clears the column.
            if (request!.Plan != null) values["Plan"] = request.Plan.Trim().ToUpperInvariant();
            if (request.PlanStatus != null) values["PlanStatus"] = request.PlanStatus.Trim().ToUpperInvariant();
            // Duplicate ids are removed before serializing. An empty list is written as "[]",
            // which clears every lock.
            if (request.RestrictedMembers != null) values["RestrictedMembers"] = JsonSerializer.Serialize(request.RestrictedMembers.Distinct().ToList());

            // When no fields were supplied, no update runs and the current summary is returned.
            if (values.Count > 0)
            {
                APIResult update = await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", values, Where(("Id", organizationId)));
                // A result that matched no row is tolerated and falls through to the re-read; any
                // other failure is returned.
                if (!update.Success && !MatchedNothing(update))
                {
                    return update;
                }
            }

            // The row is re-read so that the response reflects what is actually stored.
            Dictionary<string, object?>? organization = await OrganizationByIdAsync(organizationId);
            return new APIResult
            {
                Success = true,
                Data = organization == null ? null : ToOrganizationSummary(organization, "", null, null),
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Set an organization's plan. Guarded by its own instance-level capability.
    /// </summary>
    public async Task<APIResult> SetOrganizationPlan(SetOrganizationPlanModel request)
    {
        try
        {
            Guid userId = CurrentUserId();
            // The same pattern as the directory applies: an empty user id or a missing capability
            // is refused.
            if (userId == Guid.Empty || !await InstanceAccess.HasAsync(_componentContext, userId, "OBROVIK_PROVIDER_AUTHENTICATION_SET_ORGANIZATION_PLAN", AuthenticationProviderCode))
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }
            Guid organizationId = request?.OrganizationId ?? Guid.Empty;
            if (await OrganizationByIdAsync(organizationId) == null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_NOT_FOUND.GetAPIResult();
            }
            // A null plan becomes an empty string and is still written, so it clears the plan.
            // "basic" is stored as "BASIC".
            string plan = (request?.Plan ?? "").Trim().ToUpperInvariant();

            APIResult update = await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", new Dictionary<string, object?>
            {
                ["Plan"] = plan,
            }, Where(("Id", organizationId)));
            // Here any failed update, including one that matched no row, is returned as is, unlike
            // in SetOrganizationBilling.
            if (!update.Success)
            {
                return update;
            }

            Dictionary<string, object?>? organization = await OrganizationByIdAsync(organizationId);
            // The summary is built from the re-read row and carries an empty role.
            return new APIResult { Success = true, Data = organization == null ? null : ToOrganizationSummary(organization, "", null, null) };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }
}
