/*
 * Gives instance staff organization and administrator operations, each returning an APIResult that
 * carries either data or an error code. Each public method first checks the caller, either an
 * instance permission through InstanceAccess or root status. It then reads and writes the
 * organization, membership and user-role tables through shared helpers, and records an auth event
 * after each change. Any unexpected exception is logged and answered as a GENERIC error, so
 * callers always get a result rather than an exception. Owner notification catches its own
 * failures, so an administrator's opening never fails because of mail or audit trouble.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Authorization;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Adds an existing user to a non-shadow organization and answers the membership summary. If
    /// the user is already a member, the call succeeds without changing anything, so repeating it
    /// is harmless.
    /// </summary>
    public async Task<APIResult> ImportOrganizationMember(ImportOrganizationMemberModel request)
    {
        try
        {
            var callerId = CurrentUserId();
            // An empty caller id is refused before the permission lookup runs.
            if (callerId == Guid.Empty ||
                !await InstanceAccess.HasAsync(_componentContext, callerId, "OBROVIK_PROVIDER_AUTHENTICATION_IMPORT_ORGANIZATION_MEMBER", AuthenticationProviderCode))
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            var organizationId = request?.OrganizationId ?? Guid.Empty;
            var userId = request?.UserId ?? Guid.Empty;

            var organization = await OrganizationByIdAsync(organizationId);
            // A missing organization, a shadow organization and an unknown user all get the same
            // ORGANIZATION_NOT_FOUND answer.
            if (organization == null || FlagOf(organization, nameof(Organization.IsShadow)) ||
                await GetUserFromDatabase(userId) == null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_NOT_FOUND.GetAPIResult();
            }

            // An existing membership is returned as it is. Role and roles are decided at
            // creation only and changed separately.
            if (((await MembershipsOfUserAsync(userId)).FirstOrDefault(m => IdOf(m, nameof(OrganizationMember.Organization)) == organizationId)) == null)
            {
                // When the role is absent or Normalize yields null, the membership is created as
                // Member.
                var role = OrganizationRoles.Normalize(request?.Role) ?? "Member";
                // Duplicate ids are dropped before the check and the insert, so [a, a, b] becomes
                // [a, b]; an empty list passes the check below.
                var roleIds = (request?.RoleIds ?? []).Distinct().ToList();

                var organizationRoleIds = (await RolesOfOrganizationAsync(organizationId))
                    .Select(r => IdOf(r, nameof(Role.Id))).ToHashSet();
                // Every requested id must belong to this organization's roles; one foreign id
                // refuses the whole request and nothing is inserted.
                if (roleIds.Any(id => !organizationRoleIds.Contains(id)))
                {
                    return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED
                        .GetAPIResult("RoleIds must be roles of this organization.");
                }

                var inserted = await InsertMembershipAsync(organizationId, userId, role, roleIds);
                if (!inserted.Success)
                {
                    // Two imports of the same member can race; when the other one's membership
                    // is there, its result is answered instead of the failure.
                    if ((await MembershipsOfUserAsync(userId)).All(m => IdOf(m, nameof(OrganizationMember.Organization)) != organizationId))
                    {
                        // The insert's own failure is returned only when no membership for this
                        // organization exists after it.
                        return inserted;
                    }
                }
                else
                {
                    // The owner count and the audit event change only when this call made the
                    // membership. When another import won the race, neither is touched here.
                    if (role == "Owner") await ChangeOwnerCountAsync(organizationId, 1);
                    await RecordAuthEventAsync("ORGANIZATION_MEMBER_IMPORTED", true, callerId, userId.ToString(), _contextAccessor.HttpContext, organizationId: organizationId);
                }
            }

            // The membership is answered as it now stands, with the role ids it holds.
            var membership = (await MembershipsOfUserAsync(userId))
                .First(m => IdOf(m, nameof(OrganizationMember.Organization)) == organizationId);

            // The role is normalized again from the stored row, so the answer reflects what was
            // saved rather than what was asked for.
            return new APIResult
            {
                Success = true,
                Data = new OrganizationMemberSummary
                {
                    MembershipId = IdOf(membership, nameof(OrganizationMember.Id)),
                    UserId = userId,
                    Role = OrganizationRoles.Normalize(TextOf(membership, nameof(OrganizationMember.Role))) ?? "Member",
                    JoinedOn = DateOf(membership, nameof(OrganizationMember.JoinedOn)),
                    RoleIds = await RoleIdsInOrganizationAsync(userId, organizationId),
                    IsOwner = OrganizationRoles.Normalize(TextOf(membership, nameof(OrganizationMember.Role))) == "Owner"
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
    /// Creates a shadow organization under the id the caller chooses, or answers the
    /// organization that already has that id.
    /// </summary>
    public async Task<APIResult> CreateShadowOrganization(CreateShadowOrganizationModel request)
    {
        // Unlike ImportOrganizationMember, this method passes TalteRexException results
        // back through the first catch.
        try
        {
            var userId = CurrentUserId();
            if (userId == Guid.Empty
                || !await InstanceAccess.HasAsync(_componentContext, userId, "OBROVIK_PROVIDER_AUTHENTICATION_CREATE_SHADOW_ORGANIZATION", AuthenticationProviderCode))
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            var organizationId = request?.OrganizationId ?? Guid.Empty;
            // An empty id is refused before any lookup, because the organization must be stored
            // under the caller's id.
            if (organizationId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_NOT_FOUND.GetAPIResult();
            }

            // Answered the same way when it already exists, against any organization.
            var existing = await OrganizationByIdAsync(organizationId);
            if (existing != null)
            {
                return new APIResult
                {
                    Success = true,
                    Data = ToOrganizationSummary(existing, "")
                };
            }

            // The name is validated only when a new row will be written; an existing organization
            // is answered without checking it.
            var name = await ValidOrganizationNameAsync(request?.Name, userId);
            if (name == null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_NAME_INVALID.GetAPIResult();
            }

            // All organization rows are read before the insert and handed to
            // UniqueOrganizationSlug together with the name.
            var taken = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", null);

            // The row starts as a non-default shadow organization with an owner count of zero.
            var insert = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", new Dictionary<string, object>
            {
                [nameof(Organization.Id)] = organizationId,
                [nameof(Organization.Name)] = name,
                [nameof(Organization.Slug)] = UniqueOrganizationSlug(name, taken),
                [nameof(Organization.IsDefault)] = false,
                [nameof(Organization.IsShadow)] = true,
                [nameof(Organization.OwnerCount)] = 0,
            });

            // The row is read back instead of trusting the insert result. A failed insert can
            // still find the row when another create used the same id, and that case is answered
            // as success without an event.
            var created = await OrganizationByIdAsync(organizationId);
            if (created == null)
            {
                // A reported success with no row becomes a GENERIC error, while a failed insert
                // returns its own error.
                return insert.Success
                    ? ErrorCodes.Get().Generic().GENERIC.GetAPIResult("The organization was not saved.")
                    : insert;
            }

            if (insert.Success)
            {
                await RecordAuthEventAsync("ORGANIZATION_CREATED", true, userId, name, _contextAccessor.HttpContext, organizationId: organizationId);
            }

            return new APIResult
            {
                Success = true,
                Data = ToOrganizationSummary(created, "")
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
    /// Whether a role is scoped to the instance.
    /// </summary>
    private static bool IsInstanceRole(Dictionary<string, object> role)
        => string.Equals(TextOf(role, nameof(Role.Scope)), InstanceRoleScope, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A membership made by AdministratorMembership carries a key of its own.
    /// </summary>
    private static bool IsAdministratorMembership(Dictionary<string, object>? membership)
        => membership != null && membership.ContainsKey(AdministratorMembershipKey);

    /// <summary>
    /// Builds a membership-shaped row with an empty role and the marker key.
    /// IsAdministratorMembership recognizes it by the key alone and never reads the key's value.
    /// </summary>
    private static Dictionary<string, object?> AdministratorMembership() => new()
    {
        [nameof(OrganizationMember.Role)] = "",
        [AdministratorMembershipKey] = true,
    };

    /// <summary>
    /// The ids of the instance scoped roles a user holds.
    /// </summary>
    private async Task<List<Guid>> InstanceRoleIdsAsync(Guid userId)
    {
        // An empty user id returns at once without reading roles.
        if (userId == Guid.Empty) return [];

        var roles = await AllRolesAsync();
        var instanceRoles = roles.Where(IsInstanceRole).Select(r => IdOf(r, nameof(Role.Id))).ToHashSet();
        // When no role is instance scoped, the user-role table is not read.
        if (instanceRoles.Count == 0) return [];

        var held = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", Where((nameof(UserRole.User), (object)userId)));
        // Only role ids that are instance scoped survive the filter, and Distinct collapses
        // repeated user-role rows into one id.
        return held.Select(ur => IdOf(ur, nameof(UserRole.Role)))
            .Where(instanceRoles.Contains).Distinct().ToList();
    }

    /// <summary>
    /// The users holding the system administrator role. Only the root user may read them.
    /// </summary>
    public async Task<APIResult> GetSystemAdministrators()
    {
        try
        {
            // Only the root user passes; every other caller, including an empty id, is denied.
            if (!await IsRootUser(CurrentUserId()))
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            var administratorRole = await SystemAdministratorRoleAsync();
            if (administratorRole == null)
            {
                // When the role does not exist, the answer is an empty list and still reports
                // success.
                return new APIResult { Success = true, Data = new List<object>() };
            }

            var administrators = new List<object>();
            // Each user-role row for the administrator role is resolved to its user.
            foreach (var userRole in await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", Where((nameof(UserRole.Role), (object)IdOf(administratorRole, nameof(Role.Id))))))
            {
                var user = await GetUserFromDatabase(IdOf(userRole, nameof(UserRole.User)));
                // Rows whose user no longer exists are skipped rather than failing the list.
                if (user != null)
                {
                    administrators.Add(new
                    {
                        UserId = IdOf(user, nameof(IdentityAuthenticationPluginUser.Id)),
                        Username = TextOf(user, nameof(IdentityAuthenticationPluginUser.Username)),
                        Email = TextOf(user, nameof(IdentityAuthenticationPluginUser.Email)),
                        Fullname = TextOf(user, nameof(IdentityAuthenticationPluginUser.Fullname))
                    });
                }
            }

            return new APIResult { Success = true, Data = administrators };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Grants or withdraws the system administrator role. Only the root user may do this.
    /// </summary>
    public async Task<APIResult> SetSystemAdministrator(SetSystemAdministratorModel request)
    {
        try
        {
            var callerId = CurrentUserId();
            if (!await IsRootUser(callerId))
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            // A non-empty UserId wins, and the email is only looked up when no id was given.
            var userId = request?.UserId ?? Guid.Empty;
            if (userId == Guid.Empty && !string.IsNullOrWhiteSpace(request?.Email))
            {
                userId = await UserIdByEmailAsync(request.Email);
            }

            var user = userId == Guid.Empty ? null : await GetUserFromDatabase(userId);
            var role = await SystemAdministratorRoleAsync();
            // The user is checked before the role, so a missing user reports USER_NOT_FOUND even
            // when the role is also missing.
            if (user == null) return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
            if (role == null) return ErrorCodes.Get().Authentication().ROLES_NOT_FOUND.GetAPIResult();

            var held = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", Where((nameof(UserRole.User), (object)userId), (nameof(UserRole.Role), (object)IdOf(role, nameof(Role.Id)))));
            // Granting inserts only when the pair is not already held, so repeating a grant adds
            // no second row.
            if (request.IsAdministrator && held.Count == 0)
            {
                var added = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", new Dictionary<string, object>
                {
                    [nameof(UserRole.User)] = userId,
                    [nameof(UserRole.Role)] = IdOf(role, nameof(Role.Id)),
                }, callerId);
                if (!added.Success) return added;
            }
            else if (!request.IsAdministrator && held.Count > 0)
            {
                // Withdrawal deletes every row for this user and role, including any duplicates.
                var removed = await DeleteWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", Where((nameof(UserRole.User), (object)userId), (nameof(UserRole.Role), (object)IdOf(role, nameof(Role.Id)))));
                if (!removed.Success) return removed;
            }
            // The sync runs on every grant request, even when the role was already held, and never
            // on withdrawal.
            if (request.IsAdministrator) await SyncOrganizationAdminSubjectAsync();

            // The event is recorded whenever the checks pass, even when nothing changed, and it
            // carries the user's email as its subject.
            await RecordAuthEventAsync(request.IsAdministrator ? "SYSTEM_ADMINISTRATOR_ADDED" : "SYSTEM_ADMINISTRATOR_REMOVED", true, callerId, TextOf(user, nameof(IdentityAuthenticationPluginUser.Email)), _contextAccessor.HttpContext);
            return new APIResult { Success = true, Data = new { UserId = userId, IsAdministrator = request.IsAdministrator } };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    private async Task<Guid> UserIdByEmailAsync(string email)
    {
        // Surrounding spaces are trimmed from the requested email before the query and the
        // comparison.
        var wanted = email.Trim();
        // The database is asked for a case-insensitive match; the rows are compared again
        // here, ignoring case and surrounding spaces.
        var users = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS",
            new List<DatabaseQuerySearchItem>
            {
                new() { Name = nameof(IdentityAuthenticationPluginUser.Email), Condition = AttributeCondition.Equal, Value = wanted, CaseSensitive = false },
            });
        // Stored emails are trimmed too, so a stored value with a trailing space still matches. A
        // failed query, data of another shape or no match all yield Guid.Empty, and only the first
        // match is used.
        return users.Success && users.Data is List<Dictionary<string, object>> rows
            ? rows.Where(r => string.Equals(TextOf(r, nameof(IdentityAuthenticationPluginUser.Email)).Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                .Select(r => IdOf(r, nameof(IdentityAuthenticationPluginUser.Id)))
                .FirstOrDefault()
            : Guid.Empty;
    }

    /// <summary>
    /// Found by name and instance scope rather than by name alone.
    /// </summary>
    private async Task<Dictionary<string, object>?> SystemAdministratorRoleAsync()
        => (await AllRolesAsync()).FirstOrDefault(r =>
            IsInstanceRole(r) && string.Equals(TextOf(r, nameof(Role.Name)), SystemAdministratorRoleName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Records the administrator's opening and mails every owner that has an address.
    /// </summary>
    private async Task NotifyOwnersOfAdministratorAccessAsync(Guid administratorId, Dictionary<string, object> organization)
    {
        // The whole body is guarded, so any failure becomes a logged warning and never reaches the
        // caller.
        try
        {
            var administrator = await GetUserFromDatabase(administratorId);
            // The full name is used when it is non-empty; otherwise the username is used.
            var who = TextOf(administrator, nameof(IdentityAuthenticationPluginUser.Fullname)) is { Length: > 0 } name
                ? name
                : TextOf(administrator, nameof(IdentityAuthenticationPluginUser.Username));
            var organizationName = TextOf(organization, nameof(Organization.Name));

            // The audit event is written before any mail is sent, so it is recorded even when
            // every email fails.
            await RecordAuthEventAsync("ORGANIZATION_OPENED_AS_ADMINISTRATOR", true, administratorId, organizationName, _contextAccessor.HttpContext, organizationId: IdOf(organization, nameof(Organization.Id)));

            // Owners are chosen by their normalized role, so stored spellings that Normalize maps
            // to Owner are included.
            var owners = (await MembershipsOfOrganizationAsync(IdOf(organization, nameof(Organization.Id))))
                .Where(m => OrganizationRoles.Normalize(TextOf(m, nameof(OrganizationMember.Role))) == "Owner")
                .ToList();

            foreach (var owner in owners)
            {
                var address = TextOf(await GetUserFromDatabase(IdOf(owner, nameof(OrganizationMember.User))), nameof(IdentityAuthenticationPluginUser.Email));
                // Owners without an email address are skipped.
                if (address.Length == 0) continue;

                var sent = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Email().SendEmailAsync,
                    Data = new SendEmailAsyncModel
                    {
                        EmailRequest = new EmailRequest
                        {
                            Subject = $"A system administrator opened {organizationName}",
                            Body = $"<p>{System.Net.WebUtility.HtmlEncode(who)}, a system administrator of this workspace, opened your organization " +
                                   $"<strong>{System.Net.WebUtility.HtmlEncode(organizationName)}</strong> on {DateTime.UtcNow:u}.</p>" +
                                   $"<p>They are not a member of it and do not take a seat. Every opening is recorded in the audit log.</p>",
                            Receivers = [address],
                        }
                    }
                });
                // A failed send is logged with its error code, and the loop continues with the
                // next owner.
                if (!sent.Success)
                {
                    _logger.LogWarning("Owner email for {Organization} was not sent: {Error}", organizationName, sent.ErrorCode);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not notify the owners of {Organization}", TextOf(organization, nameof(Organization.Name)));
        }
    }

    private static readonly string[] SearchableUserColumns = [nameof(IdentityAuthenticationPluginUser.Username), nameof(IdentityAuthenticationPluginUser.Fullname), nameof(IdentityAuthenticationPluginUser.Email), nameof(IdentityAuthenticationPluginUser.Phone)];
    private static readonly string[] CurrentAccountWritableColumns = [nameof(IdentityAuthenticationPluginUser.Username), nameof(IdentityAuthenticationPluginUser.Fullname), nameof(IdentityAuthenticationPluginUser.Photo)];
    private static readonly string[] CurrentUserProfileWritableColumns =
    [
        nameof(UserProfile.ThemeData), nameof(UserProfile.Shortcuts), nameof(UserProfile.CoverPhoto),
        nameof(UserProfile.UserInfo), nameof(UserProfile.WorkInfo), nameof(UserProfile.GeneralInfo)
    ];

    /// <summary>
    /// Uses ordinal comparison, so only these exact upper-case event names match.
    /// </summary>
    private static readonly HashSet<string> InstanceAuditEvents = new(StringComparer.Ordinal)
    {
        "SYSTEM_ADMINISTRATOR_ADDED", "SYSTEM_ADMINISTRATOR_REMOVED"
    };

    /// <summary>
    /// Each standard role name is paired with a rank, and the ranks rise in the order the names are
    /// listed.
    /// </summary>
    private static readonly (string name, int rank)[] StandardRoles =
    [
        ("Admin", 10),
        ("Organization Admin", 20),
        ("Billing", 40),
        ("User", 50),
        ("Viewer", 60)
    ];

    /// <summary>
    /// The lifetime is fixed at seven days.
    /// </summary>
    private static readonly TimeSpan InvitationLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// The claim type's text form is computed once when the type is first used.
    /// </summary>
    private static readonly string OrganizationClaim = JWTClaimTypes.OrganizationId.ToString();
}
