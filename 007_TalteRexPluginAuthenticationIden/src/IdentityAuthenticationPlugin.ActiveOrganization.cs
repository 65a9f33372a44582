/*
 * Answers organization requests for the signed-in caller, or for a given user id, with each public
 * method returning an APIResult. A TalteRexException becomes its own result, and any
 * other exception is logged and returned as a generic error. Caller-scoped methods start from
 * CurrentUserId or from RequireActiveMembershipAsync, which supplies the user, the active
 * organization row and the membership row. Rows are dictionaries read through IdOf, TextOf, IntOf,
 * DateOf and FlagOf. The request item ResolvingOrganizationItem is shared state:
 * InstanceAccessWhileResolvingAsync sets it around an instance action check, and
 * GetActiveOrganization answers with instance roles alone while it is present.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.WebUtilities;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Lists the caller's organization summaries, picks the active one and adds role names. A
    /// request with no signed-in user (Guid.Empty) gets SESSION_NOT_FOUND before any lookup.
    /// </summary>
    public async Task<APIResult> GetMyOrganizations()
    {
        try
        {
            var userId = CurrentUserId();
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult(string.Empty);
            }

            var organizations = await OrganizationSummariesForUserAsync(userId);
            var activeId = SessionOrganizationId(_contextAccessor.HttpContext);
            // A stale in-session pick falls back to the first organization the caller still belongs to.
            if (organizations.All(o => o.Id != activeId))
            {
                // With no organizations, FirstOrDefault is null and the active id becomes
                // Guid.Empty. Example: a caller in A and B whose session still holds C gets A, the
                // first in list order.
                activeId = organizations.FirstOrDefault()?.Id ?? Guid.Empty;
            }

            // Creation is allowed for everyone only when standalone and not managed. Otherwise
            // only root users may create, and because of the || the IsRootUser lookup runs only in
            // that second case.
            var standalone = _componentContext.Environment.IsStandalone && !_componentContext.Environment.IsManaged;

            // Names of the roles the caller holds in its organizations, for display.
            var heldRoleIds = organizations.SelectMany(o => o.RoleIds).ToHashSet();
            var roles = await AllRolesAsync();
            // Grouping by id keeps ToDictionary from throwing on duplicate role rows, and the
            // first row's name wins. Held role ids with no matching role row are simply absent
            // from the map.
            var roleNames = roles
                .Where(r => heldRoleIds.Contains(IdOf(r, "Id")))
                .GroupBy(r => IdOf(r, "Id"))
                .ToDictionary(g => g.Key, g => TextOf(g.First(), "Name"));

            return new APIResult
            {
                Success = true,
                Data = new
                {
                    Organizations = organizations,
                    ActiveOrganizationId = activeId,
                    CanCreateOrganization = standalone || await IsRootUser(userId),
                    RoleNames = roleNames
                }
            };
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
    /// Checks an instance action for the user while marking the current request as resolving its
    /// organization; only the outermost call sets and clears the mark.
    /// </summary>
    private async Task<bool> InstanceAccessWhileResolvingAsync(Guid userId, string actionName)
    {
        // With no HttpContext, items is null, so outer stays false and no mark is set. The access
        // check still runs.
        var items = _contextAccessor.HttpContext?.Items;
        // A nested call finds the key already present, so it neither sets nor removes it. Example:
        // the outer call sets the mark, an inner call leaves it alone, and only the outer finally
        // removes it.
        var outer = items != null && !items.ContainsKey(ResolvingOrganizationItem);
        if (outer)
        {
            items[ResolvingOrganizationItem] = true;
        }
        try
        {
            return await InstanceAccess.HasAsync(_componentContext, userId, actionName, AuthenticationProviderCode);
        }
        finally
        {
            // Removal sits in finally so the mark is cleared even when HasAsync throws. Otherwise
            // the rest of the request would keep getting the instance-roles-only answer.
            if (outer)
            {
                items!.Remove(ResolvingOrganizationItem);
            }
        }
    }

    public async Task<APIResult> GetActiveOrganization()
    {
        try
        {
            // While the organization is being resolved, answer with the caller's instance roles only.
            if (_contextAccessor.HttpContext?.Items.ContainsKey(ResolvingOrganizationItem) ?? false)
            {
                var updated = CurrentUserId();
                // A request with no user id gets an empty role list instead of an instance role
                // lookup. The summary's Id is Guid.Empty, so it names no organization.
                var grantRoles = updated == Guid.Empty ? [] : await InstanceRoleIdsAsync(updated);
                return new APIResult { Success = true, Data = new OrganizationSummary { Id = Guid.Empty, RoleIds = grantRoles, InstanceRoleIds = grantRoles } };
            }
            var (userId, organization, membership) = await RequireActiveMembershipAsync();
            // The Union below drops duplicates. Example: organization roles {r1, r2} and instance
            // roles {r2, r3} give {r1, r2, r3}.
            var instanceRoleIds = await InstanceRoleIdsAsync(userId);
            // Session context = the organization role ⊕ instance power roles.
            var roleIds = (await RoleIdsInOrganizationAsync(userId, IdOf(organization, "Id")))
                .Union(instanceRoleIds)
                .ToList();
            var member = ToOrganizationSummary(organization, TextOf(membership, "Role"), roleIds, membership);
            // RoleIds carries the merged set, while InstanceRoleIds keeps the instance part apart
            // so callers can tell where each role came from.
            member.InstanceRoleIds = instanceRoleIds;
            return new APIResult { Success = true, Data = member };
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
    /// The instance's default organization.
    /// </summary>
    public async Task<APIResult> GetDefaultOrganization()
    {
        try
        {
            var organization = await DefaultOrganizationAsync();
            if (organization == null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_NOT_FOUND.GetAPIResult(string.Empty);
            }
            // No caller membership is involved here, so the summary gets an empty role text.
            return new APIResult { Success = true, Data = ToOrganizationSummary(organization, "") };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> IsOrganizationMember(IsOrganizationMemberModel request)
    {
        try
        {
            // A missing request or an empty id is answered as a successful false, not as an error.
            if (request == null || request.OrganizationId == Guid.Empty || request.UserId == Guid.Empty)
            {
                return new APIResult { Success = true, Data = false };
            }
            var memberships = await MembershipsOfUserAsync(request.UserId);
            // Membership is decided by the Organization column of the user's own membership rows.
            var isMember = memberships.Any(m => IdOf(m, "Organization") == request.OrganizationId);
            return new APIResult { Success = true, Data = isMember };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> GetUserOrganizations(GetUserOrganizationsModel request)
    {
        try
        {
            // A null request or an empty user id yields a successful empty list.
            var organizations = request == null || request.UserId == Guid.Empty
                ? []
                : await OrganizationSummariesForUserAsync(request.UserId);
            return new APIResult { Success = true, Data = organizations };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> SwitchOrganization(SwitchOrganizationModel request)
    {
        try
        {
            var userId = CurrentUserId();
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult(string.Empty);
            }

            // A missing request becomes Guid.Empty and goes through the same lookups and checks.
            var organizationId = request?.OrganizationId ?? Guid.Empty;
            var memberships = await MembershipsOfUserAsync(userId);
            var membership = memberships.FirstOrDefault(m => IdOf(m, "Organization") == organizationId);
            var target = await OrganizationByIdAsync(organizationId);
            // A missing or shadow-flagged target is reported as NOT_ORGANIZATION_MEMBER, the same
            // code as a refused entry, even when a membership row exists.
            if (target == null || FlagOf(target, "IsShadow"))
            {
                return ErrorCodes.Get().Authentication().NOT_ORGANIZATION_MEMBER.GetAPIResult(string.Empty);
            }

            if (membership == null)
            {
                // Without a membership row, only a caller granted the switch action may enter.
                if (!await InstanceAccess.HasAsync(_componentContext,
                        userId, "OBROVIK_PROVIDER_AUTHENTICATION_SWITCH_ORGANIZATION", AuthenticationProviderCode))
                {
                    return ErrorCodes.Get().Authentication().NOT_ORGANIZATION_MEMBER.GetAPIResult(string.Empty);
                }
                // The organization's owners are told that the instance administration entered it.
                await NotifyOwnersOfAdministratorAccessAsync(userId, target);
            }
            else
            {
                // Members get LastActiveOn on their membership row stamped in UTC, matched by the
                // membership's Id.
                await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS",
                    new Dictionary<string, object?> { { "LastActiveOn", DateTime.UtcNow } },
                    Where(("Id", IdOf(membership, "Id"))));
            }

            // The user is reloaded so the new session is built from the stored record. A user who
            // no longer exists gets USER_NOT_FOUND.
            var updated = await GetUserFromDatabase(userId);
            if (updated == null)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult(string.Empty);
            }
            // GetUserInfo creates the session bound to the chosen organizationId, and its result
            // is returned unchanged.
            return await GetUserInfo(updated, _contextAccessor.HttpContext, isAppendAuthTokens: true,
                isAppendAuthCookies: true, requestedOrganizationId: organizationId);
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

    public async Task<APIResult> UpdateOrganization(UpdateOrganizationModel request)
    {
        try
        {
            // Renaming applies only to the caller's active organization; the request carries no
            // organization id.
            var (userId, organization, membership) = await RequireActiveMembershipAsync();

            // A null result means the name was rejected. A null request passes a null name through
            // the same check.
            var name = await ValidOrganizationNameAsync(request?.Name, userId);
            if (name == null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_NAME_INVALID.GetAPIResult(string.Empty);
            }

            var result = await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                new Dictionary<string, object?> { { "Name", name } },
                Where(("Id", IdOf(organization, "Id"))));
            if (!result.Success)
            {
                // A failed update is returned as it is, and the in-memory row keeps its old name.
                return result;
            }
            // The row is patched in place so the returned summary shows the new name without
            // rereading it.
            organization["Name"] = name;

            return new APIResult { Success = true, Data = ToOrganizationSummary(organization, TextOf(membership, "Role")) };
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

    public async Task<APIResult> GetOrganizationMembers()
    {
        try
        {
            var (_, organization, _) = await RequireActiveMembershipAsync();

            var members = new List<OrganizationMemberSummary>();
            var organizationId = IdOf(organization, "Id");
            // Users are indexed by Id, and duplicate records keep the first. Memberships whose
            // user has no record are skipped below.
            var users = (await GetAllUserRecords()).GroupBy(u => IdOf(u, "Id")).ToDictionary(g => g.Key, g => g.First());
            // Every role of the organization, ordered by level — a member's badges come from the role table.
            var roles = (await RolesOfOrganizationAsync(organizationId)).OrderBy(r => IntOf(r, "Level")).ToList();
            // Instance roles are listed too.
            roles.AddRange((await AllRolesAsync()).Where(IsInstanceRole));
            // This set covers the organization's own roles plus instance roles, so user-role rows
            // for any other role are filtered out.
            var roleIdsOfOrganization = roles.Select(r => IdOf(r, "Id")).ToHashSet();
            // The lookup is keyed by the UserRoleName column. Indexing it with a user who has no
            // rows yields an empty sequence, not an exception.
            var rolesByUser = (await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES"))
                .Where(ur => roleIdsOfOrganization.Contains(IdOf(ur, "Role")))
                .ToLookup(ur => IdOf(ur, UserRoleName), ur => IdOf(ur, "Role"));
            var memberships = await MembershipsOfOrganizationAsync(organizationId);
            foreach (var member in memberships)
            {
                var memberUserId = IdOf(member, UserRoleName);
                if (!users.TryGetValue(memberUserId, out var u))
                {
                    continue;
                }
                var summary = ToUserSummary(u);
                var heldOwnRoles = rolesByUser[memberUserId].ToHashSet();
                // Held roles follow the order of roles: organization roles by Level, then instance
                // roles. RoleIds and RoleNames therefore line up by index.
                var heldRoles = roles.Where(r => heldOwnRoles.Contains(IdOf(r, "Id"))).ToList();
                // The role text is normalized before comparing. Any role other than Owner is shown
                // as Member.
                var isOwner = OrganizationRoles.Normalize(TextOf(member, "Role")) == "Owner";
                members.Add(new OrganizationMemberSummary
                {
                    MembershipId = IdOf(member, "Id"),
                    UserId = memberUserId,
                    Username = summary?.Username ?? "",
                    DisplayName = summary?.DisplayName ?? "",
                    Email = summary?.Email ?? "",
                    Photo = summary?.Photo,
                    Role = isOwner ? "Owner" : "Member",
                    JoinedOn = DateOf(member, "JoinedOn"),
                    IsOwner = isOwner,
                    RoleIds = heldRoles.Select(r => IdOf(r, "Id")).ToList(),
                    RoleNames = heldRoles.Select(r => TextOf(r, "Name")).ToList()
                });
            }
            // Sorting descending on IsOwner puts owners (true) first, then sorts by display name
            // ignoring case.
            members = members
                .OrderByDescending(m => m.IsOwner)
                .ThenBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return new APIResult { Success = true, Data = members };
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

    // -- Authority-rule helpers ------------------------------------------------

    /// <summary>
    /// May the caller act on this member? Root users may act on anyone; nobody else may act on
    /// themselves, and only owners may act on other owners.
    /// </summary>
    private async Task<bool> CanManageMemberAsync(Guid callerId, Dictionary<string, object?> callerMembership, Dictionary<string, object?> target)
    {
        if (await IsRootUser(callerId))
        {
            return true;
        }
        // After the root check, a caller never passes for their own membership row.
        if (IdOf(target, UserRoleName) == callerId)
        {
            return false;
        }
        var targetIsOwner = OrganizationRoles.Normalize(TextOf(target, "Role")) == "Owner";
        var callerIsOwner = OrganizationRoles.Normalize(TextOf(callerMembership, "Role")) == "Owner";
        // Example: an owner acting on an owner gets true, a member acting on an owner gets false,
        // and a member acting on a member gets true.
        return !targetIsOwner || callerIsOwner;
    }

    private async Task<Dictionary<string, object?>?> MembershipInOrganizationAsync(Guid organizationId, Guid membershipId)
    {
        var memberships = await MembershipsOfOrganizationAsync(organizationId);
        // A Guid.Empty membershipId never matches, so it always yields null.
        return memberships.FirstOrDefault(m => IdOf(m, "Id") == membershipId && membershipId != Guid.Empty);
    }
}
