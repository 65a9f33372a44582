/*
 * Works out which organizations a signed-in user belongs to, which one a request acts in, and how
 * members and new organizations are written. Summaries combine membership rows, organization rows
 * and role assignments. Session scoping reads the organization claim from the authenticated
 * principal first and can fall back to a refresh token. RequireActiveMembershipAsync checks
 * membership, the shadow flag and the organization header before recording the verified id in the
 * request items. Owner counts change through a read-then-conditional-update loop, and creating an
 * organization inserts its row, then the owner membership, and deletes the row again when that
 * membership fails.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Builds one summary per membership whose organization row still exists, sorted by name
    /// ignoring case. All organization rows and the user's role assignments are read once. Each
    /// summary then gets the held roles that belong to its organization, plus one shared list of
    /// held instance-wide roles.
    /// </summary>
    private async Task<List<OrganizationSummary>> OrganizationSummariesForUserAsync(Guid userId)
    {
        var memberships = await MembershipsOfUserAsync(userId);
        // A user with no memberships returns an empty list before any organization or role rows
        // are read.
        if (memberships.Count == 0) return [];

        var rows = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", null);
        // GroupBy then First keeps ToDictionary from throwing when an id repeats. A membership
        // whose organization has no row is dropped by the Where below.
        var organizations = rows.GroupBy(o => IdOf(o, "Id")).ToDictionary(g => g.Key, g => g.First());
        var roles = await AllRolesAsync();
        var assigned = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", Where((UserRoleName, userId)));
        var held = assigned.Select(ur => IdOf(ur, "Role")).ToHashSet();
        // The user's instance-wide roles go to every organization.
        var instanceRoleIds = roles.Where(r => IsInstanceRole(r) && held.Contains(IdOf(r, "Id"))).Select(r => IdOf(r, "Id")).Distinct().ToList();

        return memberships
            .Where(m => organizations.ContainsKey(IdOf(m, "Organization")))
            .Select(m =>
            {
                var organizationId = IdOf(m, "Organization");
                // A role counts here only when the user holds it and InOrganization places it in
                // this organization, so a role held in one organization never shows in another's
                // summary.
                var roleIds = roles.Where(r => held.Contains(IdOf(r, "Id")) && InOrganization(r, organizationId))
                    .Select(r => IdOf(r, "Id")).ToList();
                var summary = ToOrganizationSummary(organizations[organizationId], TextOf(m, "Role"), roleIds);
                summary.InstanceRoleIds = instanceRoleIds;
                return summary;
            })
            .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The organization a token is scoped to; empty when none was encoded.</summary>
    private Guid SessionOrganizationId(HttpContext httpContext, string? refreshToken = null, bool includeRefreshToken = true)
    {
        // The principal's claim wins. A claim that parses to the empty guid is treated like no
        // claim and falls through.
        if (Guid.TryParse(httpContext?.User?.FindFirst(OrganizationClaim)?.Value, out var organizationId)
            && organizationId != Guid.Empty)
        {
            return organizationId;
        }

        // With includeRefreshToken false only the principal's claim counts, which is how
        // RequireActiveMembershipAsync calls this.
        if (!includeRefreshToken)
        {
            return Guid.Empty;
        }

        // An explicit token argument takes precedence over the refresh cookie. Whitespace in
        // either counts as missing.
        var refreshValue = !string.IsNullOrWhiteSpace(refreshToken)
            ? refreshToken
            : httpContext?.Request?.Cookies[TalteRexCookie.RefreshToken.ToString()];
        if (string.IsNullOrWhiteSpace(refreshValue))
        {
            return Guid.Empty;
        }

        try
        {
            var organizationClaim = new JwtSecurityTokenHandler().ReadJwtToken(refreshValue).Claims
                .FirstOrDefault(c => c.Type == OrganizationClaim)?.Value;
            // A missing or non-guid organization claim in the token yields empty.
            return Guid.TryParse(organizationClaim, out var jwtOrganizationId) ? jwtOrganizationId : Guid.Empty;
        }
        catch
        {
            // Any value that cannot be read as a JWT, such as a malformed cookie, yields empty
            // instead of failing the request.
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Returns the organization and membership row a session should use, or null when none
    /// resolves. Example: with no preference, membership A last active yesterday and membership B
    /// joined last week but never active give A, because LastActiveOn is compared first, then
    /// JoinedOn, then DateTime.MinValue.
    /// </summary>
    private async Task<(Dictionary<string, object?> Organization, Dictionary<string, object?> Membership)?>
        ResolveOrganizationAsync(Guid userId, Guid preferredOrganizationId)
    {
        var memberships = await MembershipsOfUserAsync(userId);

        // An administrator managing all organizations opens any organization that is not a shadow one; the
        // caller decides which roles that membership carries.
        if (preferredOrganizationId != Guid.Empty
            && memberships.All(m => IdOf(m, "Organization") != preferredOrganizationId)
            && await InstanceAccessWhileResolvingAsync(userId, "OBROVIK_PROVIDER_AUTHENTICATION_SWITCH_ORGANIZATION"))
        {
            // This path runs only when the preferred organization is not among the user's own
            // memberships. If the row is missing or its shadow flag does not read false, the
            // normal membership order below still applies.
            var opened = await OrganizationByIdAsync(preferredOrganizationId);
            if (opened != null && FlagOf(opened, "IsShadow") == false)
            {
                return (opened, AdministratorMembership()!);
            }
        }

        // Sorting on a boolean descending puts the preferred organization first, when it is one of
        // the user's memberships.
        var candidates = memberships
            .OrderByDescending(m => IdOf(m, "Organization") == preferredOrganizationId && preferredOrganizationId != Guid.Empty)
            .ThenByDescending(m => DateOf(m, "LastActiveOn") ?? DateOf(m, "JoinedOn") ?? DateTime.MinValue);

        // Memberships whose organization row no longer loads are skipped, so the next most recent
        // one is tried.
        foreach (var membership in candidates)
        {
            var organization = await OrganizationByIdAsync(IdOf(membership, "Organization"));
            if (organization != null)
            {
                return (organization, membership);
            }
        }

        // No organization could be resolved.
        return null;
    }

    /// <summary>
    /// For a request that runs inside an organization: verifies the signed-in member still belongs to the
    /// session's organization and returns that organization. When the request carries the organization header it
    /// must agree with the session's organization.
    /// </summary>
    private async Task<(Guid userId, Dictionary<string, object?> organization, Dictionary<string, object?> membership)>
        RequireActiveMembershipAsync()
    {
        // A request without a signed-in user fails before any organization lookup.
        var userId = CurrentUserId();
        if (userId == Guid.Empty)
        {
            throw new TalteRexException(ErrorCodes.Get().Authentication().SESSION_NOT_FOUND);
        }

        var httpContext = _contextAccessor.HttpContext;
        // A server component working on behalf of an organization names it.
        var actInOrganization = IsComponentCaller() ? ActInOrganizationId(httpContext) : Guid.Empty;
        // The act-in header takes priority over the token. Only the principal's claim is consulted
        // here, never the refresh token.
        var organizationId = actInOrganization != Guid.Empty
            ? actInOrganization
            : SessionOrganizationId(httpContext, includeRefreshToken: false);
        Dictionary<string, object?>? membership;
        Dictionary<string, object?>? organization;
        if (organizationId == Guid.Empty)
        {
            // No organization on the token: resolve one now so such sessions keep working.
            var resolved = await ResolveOrganizationAsync(userId, Guid.Empty);
            if (resolved == null)
            {
                throw new TalteRexException(ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED);
            }
            (organization, membership) = resolved.Value;
            // The resolved id replaces the empty one, so the header check below compares against
            // the organization actually chosen.
            organizationId = IdOf(organization, "Id");
        }
        else
        {
            var memberships = await MembershipsOfUserAsync(userId);
            // Looks for a membership row of this user in exactly the session's organization.
            membership = memberships.FirstOrDefault(m => IdOf(m, "Organization") == organizationId);
            // An administrator managing all organizations works inside an organization they do not belong to; their
            // membership is synthesized.
            if (membership == null && await InstanceAccessWhileResolvingAsync(userId, "OBROVIK_PROVIDER_AUTHENTICATION_SWITCH_ORGANIZATION"))
            {
                membership = AdministratorMembership();
            }
            // The organization is loaded only when some membership, real or synthesized, exists.
            organization = membership == null ? null : await OrganizationByIdAsync(organizationId);
            // A shadow organization is refused here even for a real member, and a missing row is
            // reported the same way as a missing membership.
            if (membership == null || organization == null || FlagOf(organization, "IsShadow") == true)
            {
                throw new TalteRexException(ErrorCodes.Get().Authentication().NOT_ORGANIZATION_MEMBER);
            }
        }

        // A request that names an organization must name the one the session is scoped to; otherwise a stale
        // or tampered header could aim the request somewhere else.
        if (Guid.TryParse(httpContext?.Request?.Headers[OrganizationHeader].ToString(), out var requested)
            && requested != Guid.Empty
            && requested != organizationId)
        {
            throw new TalteRexException(ErrorCodes.Get().Authentication().ORGANIZATION_CHANGED);
        }

        if (httpContext != null)
        {
            // The id is stored only after every check has passed, so later code in the same
            // request reads a verified value from VerifiedOrganizationItem.
            httpContext.Items[VerifiedOrganizationItem] = organizationId;
        }

        return (userId, organization, membership);
    }

    /// <summary>
    /// The organization the server component is acting in, named by the act-in-organization header. Empty when
    /// the header is missing or not an id.
    /// </summary>
    private static Guid ActInOrganizationId(HttpContext? httpContext)
    {
        return Guid.TryParse(httpContext?.Request?.Headers["X-OBROVIK-Act-In-Organization"].ToString(), out var actIn) ? actIn : Guid.Empty;
    }

    /// <summary>True while the caller is an invoked server component action, never a client request.</summary>
    private static bool IsComponentCaller()
    {
        return ActionCallerContextAccessor.CurrentContext?.Type == CallerType.Component;
    }

    /// <summary>
    /// Users who are members of the organization being worked in. A component working inside an organization
    /// names its own, so it manages only the members it can see.
    /// </summary>
    private async Task<HashSet<Guid>> DirectoryMemberIdsAsync(Guid? requestedOrganizationId)
    {
        // Only a component caller may name the organization. For client requests the argument is
        // ignored and the session's organization is verified, including membership and the header
        // check.
        var organizationId = IsComponentCaller() ? requestedOrganizationId ?? Guid.Empty : Guid.Empty;
        if (organizationId == Guid.Empty)
        {
            (_, Dictionary<string, object?>? organization, _) = await RequireActiveMembershipAsync();
            organizationId = IdOf(organization, "Id");
        }

        // The user column is keyed by UserRoleName, the same key InsertMembershipAsync writes the
        // user id under.
        return (await MembershipsOfOrganizationAsync(organizationId)).Select(m => IdOf(m, UserRoleName)).ToHashSet();
    }

    /// <summary>Users who share an organization with the given user; includes the user itself.</summary>
    private async Task<HashSet<Guid>> UsersSharingAnOrganizationAsync(Guid userId)
    {
        var organizations = (await MembershipsOfUserAsync(userId)).Select(m => IdOf(m, "Organization")).ToHashSet();
        // The user is always in the set, even with no memberships. Example: a user in X and Y gets
        // themself plus every member of X and of Y, with duplicates collapsed by the set.
        var users = new HashSet<Guid> { userId };
        foreach (var organizationId in organizations)
        {
            users.UnionWith((await MembershipsOfOrganizationAsync(organizationId)).Select(m => IdOf(m, UserRoleName)));
        }
        return users;
    }

    // Runs a database provider action through the component context.
    private Task<APIResult?> RunDatabaseAsync(string action, object data)
    {
        return _componentContext.Actions.RunAction(new TalteRexComponentActionRequest { Action = action, Data = data });
    }

    /// <summary>Updates every row of the collection matching the conditions.</summary>
    private Task<APIResult?> UpdateWhereAsync(string collection, Dictionary<string, object?> data, List<DatabaseQuerySearchItem> conditions)
    {
        return RunDatabaseAsync(Actions.Get().Provider().Database().UpdateRecordsByConditions,
            new UpdateRecordsByConditionsModel { Collection = collection, Data = data, Parameters = conditions });
    }

    /// <summary>Deletes every row of the collection matching the conditions.</summary>
    private Task<APIResult?> DeleteWhereAsync(string collection, List<DatabaseQuerySearchItem> conditions)
    {
        return RunDatabaseAsync(Actions.Get().Provider().Database().DeleteRecordsByConditions,
            new DeleteRecordsByConditionsModel { Collection = collection, Parameters = conditions });
    }

    /// <summary>
    /// Whether a result says the update failed without further information — no row matched, so the
    /// compare-and-swap lost.
    /// </summary>
    private static bool MatchedNothing(APIResult result)
    {
        // All three conditions must hold. A failure with another code, or one carrying extra error
        // information, is a real error that ChangeOwnerCountAsync returns instead of retrying.
        return !result.Success
            && result.ErrorCode == ErrorCodes.Get().Database().RECORDS_UPDATION_FAILED.Code
            && string.IsNullOrEmpty(result.AdditionalErrorInformation);
    }

    /// <summary>
    /// Adds a member to an organization. A root user gets the organization's standard roles ensured; any other
    /// user gets the roles for joining, with the Admin role when the member administers the organization, plus any
    /// extra roles a component chose to hand it.
    /// </summary>
    private async Task<APIResult?> InsertMembershipAsync(Guid organizationId, Guid userId, string role, IEnumerable<Guid>? extraRoleIds = null)
    {
        // A role that Normalize cannot map becomes Member.
        var normalized = OrganizationRoles.Normalize(role) ?? "Member";
        var ownerRole = normalized == "Owner";
        // Owner implies admin. An Admin role is still stored as a Member membership row; its admin
        // standing reaches GiveJoinRolesAsync only through the organizationAdmin flag.
        var organizationAdmin = ownerRole || normalized == AdminRoleName;
        var membershipDate = DateTime.UtcNow;

        var inserted = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS", new Dictionary<string, object?>
        {
            ["Organization"] = organizationId,
            [UserRoleName] = userId,
            ["Role"] = ownerRole ? "Owner" : "Member",
            ["JoinedOn"] = membershipDate,
            ["LastActiveOn"] = membershipDate
        }, userId);
        // Role setup runs only after the membership row is written, and the returned result is the
        // insert's own, whatever the role steps do.
        if (inserted.Success)
        {
            if (await IsRootUser(userId))
            {
                await EnsureStandardRolesAsync(organizationId);
            }
            else
            {
                await GiveJoinRolesAsync(userId, organizationId, organizationAdmin, extraRoleIds);
            }
        }

        return inserted;
    }

    /// <summary>Role ids in a row's RoleIds text (comma separated); ignores anything malformed.</summary>
    private static List<Guid> RoleIdsOf(Dictionary<string, object?> row)
    {
        // Example: a RoleIds text holding the same id twice, a blank entry and a non-guid word
        // yields a one-item list.
        return TextOf(row, "RoleIds")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => Guid.TryParse(value, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Adds delta to the organization's OwnerCount with up to five optimistic attempts and refuses
    /// any change leaving fewer than one owner. Example: a count of 1 with delta -1 gives 0, so the
    /// last-owner error returns without writing. A count of 2 with delta -1 writes 1 only if the
    /// row still holds 2.
    /// </summary>
    private async Task<APIResult?> ChangeOwnerCountAsync(Guid organizationId, int delta)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var organization = await OrganizationByIdAsync(organizationId);
            if (organization == null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_NOT_FOUND.GetAPIResult();
            }

            // The count is re-read on every attempt, so a retry works from the value the winning
            // writer left.
            var count = IntOf(organization, "OwnerCount");
            if (count + delta < 1)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_LAST_OWNER.GetAPIResult();
            }

            // A conditional update: the row changes only when its count is still the one read above. Two members'
            // changes racing cannot both apply and overwrite each other; the loser re-reads and counts again.
            var updated = await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                new Dictionary<string, object?> { ["OwnerCount"] = count + delta },
                Where(("Id", organizationId), ("OwnerCount", count)));
            if (updated.Success)
            {
                return updated;
            }
            // Only a lost race, as MatchedNothing defines it, loops; any other failure is returned
            // at once.
            if (!MatchedNothing(updated))
            {
                return updated;
            }
        }

        // Reached only after five consecutive lost races.
        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("The organization changed while saving. Try again.");
    }

    /// <summary>
    /// Creates an organization owned by the user, adds the user as its Owner member and returns its
    /// summary with role Owner. The slug is made unique against every organization row read
    /// beforehand. OwnerCount starts at 1 to match the single Owner membership inserted next.
    /// </summary>
    private async Task<APIResult?> CreateOrganizationForUserAsync(Guid userId, string name)
    {
        var existing = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", null);
        var organizationId = Guid.NewGuid();
        // A new organization takes the signup default plan when one is configured.
        var organizationRow = new Dictionary<string, object?>
        {
            ["Id"] = organizationId,
            ["Name"] = name,
            ["Slug"] = UniqueOrganizationSlug(name, existing),
            ["IsDefault"] = false,
            ["Owner"] = userId,
            ["OwnerCount"] = 1,
        };
        var signupPlanCode = await SignupPlanCodeAsync();
        // An empty code leaves Plan and PlanStatus off the row entirely.
        if (signupPlanCode.Length > 0)
        {
            organizationRow["Plan"] = signupPlanCode;
            organizationRow["PlanStatus"] = "ACTIVE";
        }
        var organization = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", organizationRow);
        if (!organization.Success)
        {
            return organization;
        }

        var membership = await InsertMembershipAsync(organizationId, userId, "Owner");
        if (membership.Success != true)
        {
            // Removing the organization row means no organization remains without its owner
            // membership. The delete's own result is not checked, and the membership failure is
            // what the caller sees.
            await DeleteWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", Where(("Id", organizationId)));
            return membership;
        }

        // Runs only after both inserts succeed. Its failures are logged inside and never change
        // the result.
        await SyncOrganizationAdminSubjectAsync();

        var row = await OrganizationByIdAsync(organizationId);
        // The row is read back for the summary. Success stays true even when that read returns
        // nothing, with Data then null.
        return new APIResult { Success = true, Data = row == null ? null : ToOrganizationSummary(row, "Owner") };
    }

    /// <summary>Asks the access manager to re-derive the organization Admin role's subject.</summary>
    private async Task SyncOrganizationAdminSubjectAsync()
    {
        try
        {
            // Never throws to the caller: an unsuccessful result and any exception both end as a
            // logged warning.
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_SYNC_ORGANIZATION_ADMIN_SUBJECT",
                Data = new SyncOrganizationAdminSubjectRequest()
            });
            if (!result.Success)
            {
                _logger.LogWarning("Organization Admin subject not re-synced after create ({Code}); Manage organization / Plan and billing need a restart until then.", result.ErrorCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Organization Admin subject sync failed after create.");
        }
    }

    /// <summary>
    /// Code of the organization plan marked as the signup default; empty when none is configured or the catalog
    /// cannot be reached.
    /// </summary>
    private async Task<string> SignupPlanCodeAsync()
    {
        try
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = "OBROVIK_CORE_GET_ORGANIZATION_PLANS"
            });
            if (!result.Success || result.Data == null)
            {
                return string.Empty;
            }

            // Data may already be a JsonElement or be an object that is serialized to one, so both
            // shapes are parsed the same way.
            var json = result.Data as JsonElement?
                       ?? JsonSerializer.SerializeToElement(result.Data);
            // Anything other than an object with a Plans array means no signup plan.
            if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty("Plans", out var plans) ||
                plans.ValueKind != JsonValueKind.Array)
            {
                return string.Empty;
            }

            foreach (var plan in plans.EnumerateArray())
            {
                // The first plan with IsSignupDefault literally true and a non-blank Code wins.
                // Example: a Code of " basic " comes back as "BASIC".
                if (plan.TryGetProperty("IsSignupDefault", out var isDefault) &&
                    isDefault.ValueKind == JsonValueKind.True &&
                    plan.TryGetProperty("Code", out var code) &&
                    !string.IsNullOrWhiteSpace(code.GetString()))
                {
                    return code.GetString()!.Trim().ToUpperInvariant();
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure reading or parsing the catalog falls through to the empty result, so
            // organization creation goes on without a plan.
            _logger.LogWarning(ex, "Could not read the signup plan; the new organization gets no plan.");
        }

        return string.Empty;
    }
}
