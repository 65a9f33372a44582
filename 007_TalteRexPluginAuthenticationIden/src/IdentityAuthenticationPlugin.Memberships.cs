/*
 * Changes which roles a member holds inside the caller's organization, and who owns that
 * organization, on top of generic row reads, deletes and updates over the member, role and
 * assignment collections. UpdateOrganizationMemberRoles first sorts out the instance-wide
 * Administrator role, then checks role levels through MayHandleRoleLevelsAsync and
 * BestLevelInOrganizationAsync, then replaces the set through SetRolesInOrganizationAsync.
 * SetOrganizationOwner flips a membership row's Role between Owner and Member and keeps a separate
 * owner count in step. Join-time grants combine the configured signup roles with Organization
 * Admin for owners. The static helpers at the end read loosely typed row dictionaries and return
 * neutral defaults instead of throwing.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        // Signup grants every role in the `OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP` setting
        // (a comma-separated list of role GUIDs; when none matches, the built-in `User` role).
        private async Task<List<string>> DefaultSignupRoleNamesAsync()
        {
            // Entries that are blank after trimming are dropped by the split, and entries that
            // fail to parse become Guid.Empty and are filtered out. A setting such as "x, ,y"
            // where neither x nor y is a GUID yields an empty set, so the User fallback applies.
            var ids = GetAuthStringConfig("OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP", "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(value => Guid.TryParse(value, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToHashSet();
            // Roles are matched by id across all roles. Names are deduplicated without regard to
            // case and empty names are skipped, so two configured roles both named "Member" and
            // "member" give one name.
            var names = (await AllRolesAsync()).Where(r => ids.Contains(IdOf(r, "Id"))).Select(r => TextOf(r, "Name"))
                .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A new list is returned on every path, so callers may append to it without touching
            // any shared state.
            return names.Count > 0 ? names : new List<string> { UserRoleName };
        }

        // Gives a user the standard roles in an organization: the configured signup roles, plus
        // `Organization Admin` for the owner. Best-effort — a role failure is logged, not thrown.
        private async Task GiveJoinRolesAsync(Guid userId, Guid organizationId, bool isOwner, IEnumerable<Guid> extraRoleIds)
        {
            // Everything below sits in one try block. A failure after the signup names were
            // granted leaves those grants in place, and the extra roles are then skipped.
            try
            {
                // Runs before any name is resolved or granted for this organization.
                await EnsureStandardRolesAsync(organizationId);
                var roleNames = await DefaultSignupRoleNamesAsync();
                if (isOwner)
                {
                    // May duplicate a name already in the signup list when Organization Admin is
                    // configured as a signup role.
                    roleNames.Add(OrganizationAdminRoleName);
                }
                await GiveRoleNamesInOrganizationAsync(userId, organizationId, roleNames);

                // Extra roles (invitation, new-organization form).
                if (extraRoleIds != null)
                {
                    // Extra role ids are granted after the named roles, so an invitation's roles
                    // add to the defaults rather than replace them.
                    await GiveRolesInOrganizationAsync(userId, organizationId, extraRoleIds);
                }
            }
            catch (Exception exception)
            {
                // Swallowed so the join itself still completes. The caller gets no signal that
                // roles are missing.
                _logger.LogError(exception, "Could not give roles to user {User} in organization {Organization}", userId, organizationId);
            }
        }

        // Removes every role the target holds in an organization — their membership stays.
        private async Task RemoveRolesInOrganizationAsync(Guid userId, Guid organizationId)
        {
            // Each assignment row is deleted by its own Id, so only that row goes and the
            // membership row is untouched.
            foreach (var assignment in await AssignmentsInOrganizationAsync(userId, organizationId))
            {
                await DeleteWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", Where(("Id", IdOf(assignment))));
            }
        }

        // Replaces the target's roles in an organization with exactly the given set. Roles they
        // lose are removed, roles they keep stay as they are, roles they gain are granted. Every
        // role must belong to the organization — a role id from elsewhere gets nothing.
        private async Task<APIResult> SetRolesInOrganizationAsync(Guid userId, Guid organizationId, IEnumerable<Guid> roleIds)
        {
            // Role ids are checked against this organization's roles before anything is deleted.
            // An id from another organization fails the whole call with no change made.
            var organizationRoles = await RolesOfOrganizationAsync(organizationId);
            var valid = organizationRoles.Select(r => IdOf(r, "Id")).ToHashSet();
            // Duplicate ids collapse here. An empty list passes validation and removes every
            // assignment the user holds in the organization.
            var wanted = roleIds.Distinct().ToList();
            if (wanted.Any(id => !valid.Contains(id)))
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ROLES_NOT_FOUND.GetAPIResult();
            }

            var assignments = await AssignmentsInOrganizationAsync(userId, organizationId);
            // Only assignments whose Role is not wanted are deleted. For example, holding {A,B}
            // with wanted {B,C} deletes A, then grants B and C.
            foreach (var assignment in assignments.Where(a => !wanted.Contains(IdOf(a, "Role"))))
            {
                var removed = await DeleteWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", Where(("Id", IdOf(assignment))));
                if (!removed.Success)
                {
                    // Stops at the first failed delete. Earlier deletes stay done and nothing is
                    // granted.
                    return removed;
                }
            }
            await GiveRolesInOrganizationAsync(userId, organizationId, wanted);
            return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).USER_UPDATED.GetAPIResult();
        }

        // The caller's best standing in an organization: the lowest `Level` of the roles they
        // hold (0 is top brass), or `int.MaxValue` when they hold none.
        private async Task<int> BestLevelInOrganizationAsync(Guid userId, Guid organizationId)
        {
            // Role ids that don't belong to this organization's role list are ignored. Holding
            // roles at Level 3 and Level 1 gives 1.
            var held = (await RoleIdsInOrganizationAsync(userId, organizationId)).ToHashSet();
            var levels = (await RolesOfOrganizationAsync(organizationId)).Where(r => held.Contains(IdOf(r, "Id"))).Select(r => IntOf(r, "Level")).ToList();
            return levels.Count > 0 ? levels.Min() : int.MaxValue;
        }

        // Whether the caller may grant or withdraw roles with these seniority `Level`s — every one
        // of them must be at or below the caller's own level (`Level` 0 is top brass; the same
        // level counts too). Root and the organization's owners always may.
        private async Task<bool> MayHandleRoleLevelsAsync(Guid callerId, Guid organizationId, IEnumerable<int> levels)
        {
            // Root and owners are checked before levels, so they pass even when they hold no roles
            // at all.
            if (await IsRootUser(callerId))
            {
                return true;
            }
            // The owner test reads the membership row's Role after OrganizationRoles.Normalize,
            // not any role assignment.
            if ((await MembershipsOfOrganizationAsync(organizationId)).Any(m => IdOf(m, UserRoleName) == callerId && OrganizationRoles.Normalize(TextOf(m, "Role")) == "Owner"))
            {
                return true;
            }
            var best = await BestLevelInOrganizationAsync(callerId, organizationId);
            // Passes when every level is numerically at or above the caller's best. With best 1,
            // levels {1,4} pass and {0} fails. A caller holding nothing has int.MaxValue, so only
            // an empty level list passes, which happens when nothing actually changes.
            return levels.All(level => level >= best);
        }

        // The `Level` of each of the given roles in an organization.
        private async Task<List<int>> LevelsOfRolesAsync(Guid organizationId, IEnumerable<Guid> roleIds)
        {
            // Ids not among the organization's roles produce no level. The result follows the
            // organization's role order, and ids given twice count once.
            var ids = roleIds.ToHashSet();
            return (await RolesOfOrganizationAsync(organizationId)).Where(r => ids.Contains(IdOf(r, "Id"))).Select(r => IntOf(r, "Level")).ToList();
        }

        // Replaces a member's roles in the caller's organization with exactly the given set — or,
        // when the system Administrator role is among the ids and the caller is root, grants or
        // removes instance-wide Administrator. The member is addressed by MembershipId. A caller
        // may only change roles whose `Level` is at or below their own (0 is top brass); root and
        // the organization's owners may change any. Nobody but root edits their own roles.
        // Targets outside the organization get ORGANIZATION_NOT_FOUND, roles from elsewhere
        // ROLES_NOT_FOUND, a denied change ORGANIZATION_PERMISSION_DENIED.
        public async Task<APIResult> UpdateOrganizationMemberRoles(UpdateOrganizationMemberRolesModel request)
        {
            try
            {
                // The third tuple item is not used here. The organization is the one the caller's
                // active membership points at.
                var (callerId, membership, _) = await RequireActiveMembershipAsync();
                var organizationId = IdOf(membership);
                // A null request or a missing MembershipId looks up Guid.Empty.
                var target = await MembershipInOrganizationAsync(organizationId, request?.MembershipId ?? Guid.Empty);
                if (target == null)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_NOT_FOUND.GetAPIResult();
                }
                var targetUserId = IdOf(target, UserRoleName);

                // Nobody but root edits their own roles.
                if (targetUserId == callerId && !await IsRootUser(callerId))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
                }

                // A null RoleIds list means an empty set, which strips every organizational role
                // except the one an Owner keeps.
                var requested = (request?.RoleIds ?? new List<Guid>()).Distinct().ToList();

                // Instance-wide Administrator rides along here too: presence in the list grants
                // it, absence removes it. Only root may change it, and never on root.
                var systemAdministrator = await SystemAdministratorRoleAsync();
                // When no system Administrator role exists the id is Guid.Empty, the block below
                // is skipped, and filtering it out of the list further down removes nothing real.
                var systemAdministratorRoleId = systemAdministrator == null ? Guid.Empty : IdOf(systemAdministrator);
                if (systemAdministratorRoleId != Guid.Empty)
                {
                    var wantsAdministrator = requested.Contains(systemAdministratorRoleId);
                    var isAdministrator = (await InstanceRoleIdsAsync(targetUserId)).Contains(systemAdministratorRoleId);
                    // A non-root caller whose list disagrees with the target's Administrator
                    // status gets no error. The difference is silently ignored, and the id is
                    // still dropped from the organizational set.
                    if (wantsAdministrator != isAdministrator && await IsRootUser(callerId))
                    {
                        // Checked only when a change would actually happen, so root may send a
                        // list for another root as long as the Administrator status matches.
                        if (await IsRootUser(targetUserId))
                        {
                            return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).CANNOT_UPDATE_ROOT_USER.GetAPIResult();
                        }
                        var administrator = await SetSystemAdministrator(new SetSystemAdministratorModel { UserId = targetUserId, IsAdministrator = wantsAdministrator });
                        if (!administrator.Success)
                        {
                            // The organizational roles are not touched when the Administrator
                            // change fails.
                            return administrator;
                        }
                    }
                }

                // The organizational part of the request: what they hold there now, what they
                // should hold after, and who may make the difference.
                var wanted = requested.Where(id => id != systemAdministratorRoleId).ToList();
                // The comparison runs against what the target holds now in this organization only.
                var current = await RoleIdsInOrganizationAsync(targetUserId, organizationId);
                // This is the symmetric difference. With current {A,B} and wanted {B,C}, changed
                // is {C,A}, so only C and A must be at or below the caller's level and B is not
                // checked.
                var changed = wanted.Except(current).Concat(current.Except(wanted)).ToList();

                // Every role gained or lost must sit at or below the caller's own level.
                if (!await MayHandleRoleLevelsAsync(callerId, organizationId, await LevelsOfRolesAsync(organizationId, changed)))
                {
                    // A changed id that is not an organization role contributes no level here. It
                    // is rejected later by SetRolesInOrganizationAsync with ROLES_NOT_FOUND.
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
                }

                // An Owner always keeps the `Organization Admin` role.
                if (OrganizationRoles.Normalize(TextOf(target, "Role")) == "Owner")
                {
                    // The role is found by name, compared without regard to case. If it doesn't
                    // exist, ownerRoleId is Guid.Empty and nothing is added.
                    var ownerRoleId = (await RolesOfOrganizationAsync(organizationId)).Where(r => string.Equals(TextOf(r, "Name"), OrganizationAdminRoleName, StringComparison.OrdinalIgnoreCase)).Select(r => IdOf(r, "Id")).FirstOrDefault();
                    if (ownerRoleId != Guid.Empty && !wanted.Contains(ownerRoleId))
                    {
                        // Added after the level check, so a caller who passed that check cannot
                        // remove this role from an Owner even when it sits above them.
                        wanted.Add(ownerRoleId);
                    }
                }

                // All validation of role ids happens inside this call.
                var result = await SetRolesInOrganizationAsync(targetUserId, organizationId, wanted);
                if (result.Success)
                {
                    // The event is recorded only after a successful replacement. It is not written
                    // for an Administrator-only change that failed afterwards.
                    await RecordAuthEventAsync("ORGANIZATION_MEMBER_ROLES_CHANGED", true, callerId, targetUserId.ToString(), _contextAccessor.HttpContext, organizationId.ToString(), organizationId);
                }
                return result;
            }
            catch (TalteRexException exception)
            {
                // Domain exceptions carry their own result code, and anything else is logged and
                // reported as a generic error with its message.
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        // Makes a member an Owner of the caller's organization or takes it back. Only an Owner or
        // root may. A new Owner also gets the `Organization Admin` role; giving up ownership takes
        // no roles away.
        public async Task<APIResult> SetOrganizationOwner(SetOrganizationOwnerModel request)
        {
            try
            {
                var (callerId, membership, callerMembership) = await RequireActiveMembershipAsync();
                var organizationId = IdOf(membership);
                // Ownership of the caller is read from the third tuple item's Role column.
                var owner = OrganizationRoles.Normalize(TextOf(callerMembership, "Role")) == "Owner";
                if (!owner && !await IsRootUser(callerId))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
                }

                var target = await MembershipInOrganizationAsync(organizationId, request?.MembershipId ?? Guid.Empty);
                if (target == null)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_NOT_FOUND.GetAPIResult();
                }
                var isOwner = OrganizationRoles.Normalize(TextOf(target, "Role")) == "Owner";
                var makeOwner = request?.IsOwner ?? false;
                // A request that changes nothing succeeds at once, without touching the count or
                // recording an event.
                if (isOwner == makeOwner)
                {
                    return new APIResult { Success = true };
                }

                // Adjust the owner count first; undo it when the role update fails.
                var counted = await ChangeOwnerCountAsync(organizationId, makeOwner ? 1 : -1);
                if (!counted.Success)
                {
                    // When the count update fails, the membership row is never changed.
                    return counted;
                }
                var updated = await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS", new Dictionary<string, object> { { "Role", makeOwner ? "Owner" : "Member" } }, Where(("Id", IdOf(target))));
                if (!updated.Success)
                {
                    // Applies the opposite step, so a failed Role update leaves the count where it
                    // started.
                    await ChangeOwnerCountAsync(organizationId, makeOwner ? -1 : 1);
                    return updated;
                }
                // A new Owner also gets the `Organization Admin` role.
                var targetUserId = IdOf(target, UserRoleName);
                if (makeOwner)
                {
                    // The grant is by name. Losing ownership later leaves this role in place.
                    await GiveRoleNamesInOrganizationAsync(targetUserId, organizationId, new[] { OrganizationAdminRoleName });
                }
                await RecordAuthEventAsync(makeOwner ? "ORGANIZATION_OWNER_ADDED" : "ORGANIZATION_OWNER_REMOVED", true, callerId, targetUserId.ToString(), _contextAccessor.HttpContext, organizationId.ToString(), organizationId);
                return new APIResult { Success = true };
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        // ---- Database helpers -------------------------------------------------

        private async Task<List<Dictionary<string, object>>> OrganizationRows(string collection, List<DatabaseQuerySearchItem> parameters = null)
        {
            // An unsuccessful read yields an empty list rather than an error.
            var result = await GetRecordsActionResult(collection, parameters);
            // The string check is needed because a string is itself IEnumerable. Items that aren't
            // row dictionaries are dropped.
            return result.Success && result.Data is IEnumerable rows && result.Data is not string ? rows.OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
        }

        private static List<DatabaseQuerySearchItem> Where(params (string Name, object Value)[] conditions)
        {
            // Every condition is an equality test. Case sensitivity is set only for string values,
            // so Guid and other values compare as given.
            return conditions.Select(c => new DatabaseQuerySearchItem { Name = c.Name, Condition = AttributeCondition.Equal, Value = c.Value, CaseSensitive = c.Value is string }).ToList();
        }

        private static Guid IdOf(Dictionary<string, object> row, string column = "Id")
        {
            // A null row, a missing column or a value that isn't a GUID all give Guid.Empty.
            return Guid.TryParse(row?.GetValueOrDefault(column)?.ToString(), out var id) ? id : Guid.Empty;
        }

        private static string TextOf(Dictionary<string, object> row, string column)
        {
            // Missing values become "", so callers can test Length or compare without null checks.
            return row?.GetValueOrDefault(column)?.ToString() ?? "";
        }

        // The value of a timestamp column on a row; NULL is null, anything else unparseable too.
        private static DateTime? DateOf(Dictionary<string, object> row, string column)
        {
            var value = row?.GetValueOrDefault(column);
            if (value is DateTime stamp)
            {
                return stamp;
            }
            // Non-DateTime values are parsed with DateTime.TryParse, which uses the current
            // culture's formats.
            return value != null && DateTime.TryParse(value.ToString(), out var parsed) ? parsed : null;
        }

        private static int IntOf(Dictionary<string, object> row, string column)
        {
            // A missing or non-numeric value reads as 0. For Level, that is the top level in the
            // checks above.
            return int.TryParse(row?.GetValueOrDefault(column)?.ToString(), out var number) ? number : 0;
        }

        private static bool FlagOf(Dictionary<string, object> row, string column)
        {
            var value = row?.GetValueOrDefault(column);
            // Accepts a real bool or text that bool.TryParse reads, such as "True". Anything else
            // is false.
            return value is bool flag ? flag : bool.TryParse(row?.GetValueOrDefault(column)?.ToString(), out var parsed) && parsed;
        }

        private Task<List<Dictionary<string, object>>> MembershipsOfUserAsync(Guid userId)
        {
            // Filters on the column named by UserRoleName, the same key that IdOf reads to find a
            // member's user id.
            return OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS", Where((UserRoleName, userId)));
        }

        private Task<List<Dictionary<string, object>>> MembershipsOfOrganizationAsync(Guid organizationId)
        {
            return OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS", Where(("Organization", organizationId)));
        }

        // null when the organization doesn't exist any more (deleted, or a dangling reference).
        private async Task<Dictionary<string, object>> OrganizationByIdAsync(Guid organizationId)
        {
            // Skips the query for an empty id.
            if (organizationId == Guid.Empty)
            {
                return null;
            }
            return (await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", Where(("Id", organizationId)))).FirstOrDefault();
        }

        private async Task<Dictionary<string, object>> DefaultOrganizationAsync()
        {
            // Reads every organization and returns the first flagged IsDefault, or null when none
            // is flagged.
            return (await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS")).FirstOrDefault(o => FlagOf(o, "IsDefault"));
        }

        private static OrganizationSummary ToOrganizationSummary(Dictionary<string, object> organization, string role, List<Guid> roleIds = null, Dictionary<string, object> membership = null)
        {
            // The role is normalized once for Role, where a null result becomes "", and once for
            // IsOwner. A null roleIds becomes an empty list, so the summary never carries null
            // ids.
            return new OrganizationSummary
            {
                Id = IdOf(organization),
                Name = TextOf(organization, "Name"),
                Slug = TextOf(organization, "Slug"),
                Role = OrganizationRoles.Normalize(role) ?? "",
                IsDefault = FlagOf(organization, "IsDefault"),
                IsOwner = OrganizationRoles.Normalize(role) == "Owner",
                RoleIds = roleIds ?? new List<Guid>(),
                Plan = TextOf(organization, "Plan"),
                PlanStatus = TextOf(organization, "PlanStatus"),
                OpenedAsAdministrator = IsAdministratorMembership(membership),
                IsShadow = FlagOf(organization, "IsShadow")
            };
        }
    }
}
