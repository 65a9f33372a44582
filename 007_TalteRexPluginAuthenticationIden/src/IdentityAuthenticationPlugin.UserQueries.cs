/*
 * Serves the user and role directory: finds users holding a role, sends verification e-mails, and
 * lists users and sign-in audit entries. Every public method reads whole tables or filtered rows
 * through GetRecordsActionResult and wraps the outcome in an APIResult. Callers without instance
 * access are narrowed to their own organization: GetUsers and GetUser keep only ids from
 * DirectoryMemberIdsAsync, GetAuthAuditLog adds an Organization condition, and GetUserRolesMapping
 * keeps only instance roles and the caller's organization roles. The root user is never listed or
 * returned. GetUsers pages in the database when it can, and otherwise pages in memory through the
 * ApplySettings action.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Models;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Runs three reads in a row (roles, then user-role links, then users), and each read depends
    /// on the one before. A read that fails or comes back empty falls through to the final "User
    /// not found" result. "Role not found" is returned only when roles exist but none of the
    /// caller's roles has a matching name.
    /// </summary>
    public async Task<APIResult> GetUserByRole(string role)
    {
        // The whole roles table is read with no conditions; the organization and name filtering
        // below happens in memory.
        APIResult rolesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES");

        if (rolesResult.Success && rolesResult.Data != null)
        {
            List<Dictionary<string, object>>? roles = rolesResult.Data as List<Dictionary<string, object>>;
            if ((roles?.Count ?? 0) > 0)
            {
                // A name unique within this org may collide with another org's
                // role - pick the one that is ours.
                System.Guid? callerOrganization = CallerOrganizationId();
                // When CallerOrganizationId is null, every role is kept, so the name can match a
                // role in any organization.
                List<Dictionary<string, object>> roleMatches = (rolesResult.Data as List<Dictionary<string, object>>)!.Where(r => callerOrganization is null || InOrganization(r, callerOrganization.Value)).ToList();
                // Names are compared after ToLower on both sides, so a request for "Admin" matches
                // a stored "admin".
                if (roleMatches.Any(r => r["Name"].ToString()!.ToLower() == role.ToLower()))
                {
                    // Of several roles with the same name in scope, FirstOrDefault takes the first
                    // in table order. Guid.Parse throws on a non-empty Id that is not a Guid, and
                    // nothing in this method catches it.
                    string? roleIdText = roleMatches.FirstOrDefault(r => r["Name"].ToString()!.ToLower() == role.ToLower())?["Id"]?.ToString();
                    System.Guid roleId = string.IsNullOrWhiteSpace(roleIdText) ? System.Guid.Empty : System.Guid.Parse(roleIdText);

                    // An empty or whitespace Id becomes Guid.Empty, and that drops to the final
                    // "User not found" result.
                    if (roleId != System.Guid.Empty)
                    {
                        APIResult userRolesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES");

                        if (userRolesResult.Success && userRolesResult.Data != null)
                        {
                            List<Dictionary<string, object>>? userRoles = userRolesResult.Data as List<Dictionary<string, object>>;
                            if ((userRoles?.Count ?? 0) > 0)
                            {
                                // These are unboxing casts, so the Role and UserRoleName columns
                                // must hold boxed Guid values; a string value throws
                                // InvalidCastException here.
                                List<System.Guid> userIds = userRoles!.Where(e => (System.Guid)e["Role"] == roleId).Select(f => (System.Guid)f[UserRoleName]).ToList();

                                if ((userIds?.Count ?? 0) > 0)
                                {
                                    APIResult usersResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS");

                                    if (usersResult.Success && usersResult.Data != null)
                                    {
                                        List<Dictionary<string, object>>? users = usersResult.Data as List<Dictionary<string, object>>;
                                        if ((users?.Count ?? 0) > 0)
                                        {
                                            // All users are loaded and then kept only when their
                                            // Id is in userIds. The Id column must also hold a
                                            // boxed Guid for this cast.
                                            List<Dictionary<string, object>>? filteredUsers = (usersResult.Data as List<Dictionary<string, object>>)!.Where(user => userIds!.Contains((System.Guid)user["Id"])).ToList();
                                            if ((filteredUsers?.Count ?? 0) > 0)
                                            {
                                                return new APIResult
                                                {
                                                    Success = true,
                                                    Message = "User loaded successfully!",
                                                    Data = filteredUsers
                                                };
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    return new APIResult
                    {
                        Success = false,
                        Message = "Role not found!",
                        Data = null
                    };
                }
            }
        }

        return new APIResult
        {
            Success = false,
            Message = "User not found"
        };
    }

    /// <summary>
    /// Looks up one user by the Id in the payload and hands that row to UserVerification, which
    /// builds the actual result.
    /// </summary>
    public async Task<APIResult> SendVerificationEmail(object obj)
    {
        try
        {
            SendVerificationEmailModel model = ActionHelper.DeserializeSingleValue<SendVerificationEmailModel>(obj)!;
            // A payload that deserializes to null gives Guid.Empty, which is then used as the
            // search value.
            System.Guid objId = model?.Id ?? System.Guid.Empty;
            HttpContext? httpContext = _contextAccessor?.HttpContext;

            List<Abstractions.Providers.Database.DatabaseQuerySearchItem> parameters = [
                new Abstractions.Providers.Database.DatabaseQuerySearchItem
                {
                    Name = "Id",
                    Condition = Abstractions.Providers.Database.AttributeCondition.Equal,
                    Value = objId,
                    CaseSensitive= false
                }
            ];

            // The current HttpContext goes with the query here, unlike the context-free reads
            // elsewhere in this file.
            APIResult usersResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", parameters, null, httpContext);

            if (!usersResult.Success)
            {
                // A failed read is returned unchanged, so the caller sees the database provider's
                // own error code.
                return usersResult;
            }

            List<Dictionary<string, object>>? users = usersResult.Data as List<Dictionary<string, object>>;

            if ((users?.Count ?? 0) > 0)
            {
                // Only the first matching row is used; an Id search is expected to return at most
                // one.
                return await UserVerification(users![0], httpContext);
            }

            // Reached when no user has that Id, including the Guid.Empty case.
            return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).CANNOT_SEND_EMAIL.GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            // Workspace exceptions keep their own error code; any other exception is logged and
            // mapped to the GENERIC error with its message.
            return ex.GetAPIResult();
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Returns audit entries newest first, with an optional case-insensitive search on Identifier
    /// and paging done by the database. The returned Meta comes straight from the provider.
    /// </summary>
    public async Task<APIResult> GetAuthAuditLog(object obj)
    {
        try
        {
            GetAuthAuditLogModel model = ActionHelper.DeserializeSingleValue<GetAuthAuditLogModel>(obj)!;

            string? filterText = model?.FilterText;
            // A missing model or missing paging fields become -1, and that value is passed on
            // unchanged in SelectSettings.
            int pageSize = model?.PageSize ?? -1;
            int page = model?.Page ?? -1;

            List<Abstractions.Providers.Database.DatabaseQuerySearchItem>? parameters = null;
            if (!string.IsNullOrWhiteSpace(filterText))
            {
                parameters = [
                    new Abstractions.Providers.Database.DatabaseQuerySearchItem
                    {
                        Name = "Identifier",
                        Condition = Abstractions.Providers.Database.AttributeCondition.Equal,
                        Value = "%" + filterText.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%",
                        CaseSensitive = false
                    }
                ];
            }

            // Administrators see every organization's entries; everyone else
            // only sees their own organization's.
            if (!await Abstractions.Providers.Authorization.InstanceAccess.HasAsync(_componentContext, CurrentUserId(), "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_GET_AUTH_AUDIT_LOG", GetCode()))
            {
                // RequireActiveMembershipAsync supplies the organization row, and IdOf reads its
                // Id. Any exception it raises is handled by the catch blocks below.
                System.Guid organization = IdOf((await RequireActiveMembershipAsync()).organization, "Id");
                // Without filter text the list is still null at this point, so it is created here
                // before the organization condition is appended. With filter text, both conditions
                // end up in one parameter list.
                parameters ??= [];
                parameters.Add(new Abstractions.Providers.Database.DatabaseQuerySearchItem
                {
                    Name = "Organization",
                    Condition = Abstractions.Providers.Database.AttributeCondition.Equal,
                    Value = organization
                });
            }

            SelectSettings selectSettings = new SelectSettings
            {
                PageSize = pageSize,
                Page = page,
                OrderBy = null,
                OrderDescendingBy = "CreatedOn",
                GroupBy = null
            };

            APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_AUTH_AUDIT_LOG", parameters, selectSettings);

            if (!result.Success)
            {
                return result;
            }

            // result.Meta is passed through so the caller gets the provider's paging information
            // with the data.
            return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).AUTH_AUDIT_LOG_FETCHED.GetAPIResult(result.Data, result.Meta);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Has two paths. An unrestricted, unfiltered request lets the database page the users table. A
    /// search, or a caller limited to their directory, loads every user, filters in memory, and
    /// then pages through the ApplySettings action.
    /// </summary>
    public async Task<APIResult> GetUsers(object obj)
    {
        try
        {
            GetUsersModel model = ActionHelper.DeserializeSingleValue<GetUsersModel>(obj)!;

            string? filterText = model?.FilterText;
            // Missing paging fields become -1 and go into SelectSettings as they are, on either
            // path.
            int pageSize = model?.PageSize ?? -1;
            int page = model?.Page ?? -1;

            HttpContext? httpContext = _contextAccessor.HttpContext;

            SelectSettings selectSettings = new SelectSettings
            {
                PageSize = pageSize,
                Page = page,
                OrderBy = null,
                OrderDescendingBy = null,
                GroupBy = null
            };

            // Only callers with instance access see every user; everyone else
            // sees the members of their directory.
            HashSet<System.Guid>? visibleUsers = await Abstractions.Providers.Authorization.InstanceAccess.HasAsync(_componentContext, CurrentUserId(), "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_GET_USERS", GetCode()) ? null : await DirectoryMemberIdsAsync(null);

            List<Dictionary<string, object>>? users;
            Dictionary<System.Guid, List<System.Guid>> userRolesMapping;

            // When searching or when another organization's users would be
            // visible to the caller, the result set must be filtered rather
            // than paged by the database - fetch the full set first, filter,
            // then apply paging in memory.
            if (!string.IsNullOrWhiteSpace(filterText) || visibleUsers is not null)
            {
                // An empty string makes FilterUsers keep every row, so a directory-restricted
                // caller with no search text still gets the full table to narrow down here.
                users = await FilterUsers(filterText ?? "");

                // Only an empty table read or no search match gives USER_NOT_FOUND. If every row
                // is later dropped as root or not visible, the result is still a success with an
                // empty list.
                if ((users?.Count ?? 0) > 0)
                {
                    userRolesMapping = await GetUserRolesMapping();

                    List<Dictionary<string, object>> identityUsers = new();

                    foreach (Dictionary<string, object> user in users!)
                    {
                        // Guid.Parse on the Id text works whether the column holds a Guid or a
                        // string, and throws if it holds neither; that lands in the generic catch.
                        System.Guid userId = System.Guid.Parse(user["Id"].ToString()!);

                        // The root user is never listed.
                        if (await IsRootUser(userId))
                        {
                            continue;
                        }

                        // The list only ever holds members visible to the caller.
                        if (visibleUsers is not null && !visibleUsers.Contains(userId))
                        {
                            continue;
                        }

                        // Rows are plain dictionaries here, not IdentityAuthenticationPluginUser,
                        // because this list is wrapped in an APIResult and handed to
                        // ApplySettings. Field values match the unfiltered path.
                        identityUsers.Add(new Dictionary<string, object>(){
                            { "Username", user["Username"].ToString()! },
                            { "Fullname", user["Fullname"].ToString()! },
                            { "Email", user["Email"].ToString()! },
                            { "Address", user["Address"]?.ToString()! },
                            { "EmailVerified", bool.Parse(user["EmailVerified"].ToString()!) },
                            { "Phone", user["Phone"]?.ToString()! },
                            { "Id", userId },
                            { "Photo", System.Guid.TryParse(user.TryGetValue("Photo", out object? photoValue) ? photoValue?.ToString() : null, out System.Guid photoGuid) ? photoGuid : (System.Guid?)null },
                            { "RoleIds", userRolesMapping.ContainsKey(userId) ? userRolesMapping[userId] : new List<System.Guid>() } // Include roles
                        });
                    }

                    APIResult identityApiResult = IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).USERS_FETCHED.GetAPIResult(identityUsers);

                    // Paging is applied by the database provider
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).ApplySettings,
                        Data = new Abstractions.Providers.Database.ApplySettingsModel
                        {
                            Result = identityApiResult,
                            SelectSettings = selectSettings
                        }
                    };

                    // The ApplySettings result is returned as it is, so its Success, data and Meta
                    // come from the database provider.
                    return await _componentContext.Actions.RunAction(request);
                }
                else
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
                }
            }

            // No conditions are passed, so the database pages the full users table using
            // selectSettings.
            APIResult usersResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", null, selectSettings);

            users = usersResult.Data as List<Dictionary<string, object>>;

            userRolesMapping = await GetUserRolesMapping();

            List<Models.IdentityAuthenticationPluginUser> identityPluginUsers = new();

            // users! assumes the read returned a list. A failed read leaves Data null, the loop
            // throws, and the generic catch returns GENERIC.
            foreach (Dictionary<string, object> user in users!)
            {
                System.Guid userId = System.Guid.Parse(user["Id"].ToString()!);

                // The root user is never listed.
                if (await IsRootUser(userId))
                {
                    continue;
                }

                identityPluginUsers.Add(new Models.IdentityAuthenticationPluginUser
                {
                    Username = user["Username"].ToString()!,
                    Fullname = user["Fullname"].ToString()!,
                    Email = user["Email"].ToString()!,
                    Address = user["Address"]?.ToString()!,
                    EmailVerified = bool.Parse(user["EmailVerified"].ToString()!),
                    Phone = user["Phone"]?.ToString()!,
                    Photo = System.Guid.TryParse(user.TryGetValue("Photo", out object? photoValue) ? photoValue?.ToString() : null, out System.Guid photoGuid) ? photoGuid : (System.Guid?)null,
                    Id = userId,
                    RoleIds = userRolesMapping.ContainsKey(userId) ? userRolesMapping[userId] : new List<System.Guid>()
                });
            }

            // usersResult.Meta carries the database's paging details back to the caller.
            return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).USERS_FETCHED.GetAPIResult(identityPluginUsers, usersResult.Meta);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Maps user ids to the role ids each user holds - instance roles and
    /// roles of the caller's organization only.
    /// </summary>
    private async Task<Dictionary<System.Guid, List<System.Guid>>> GetUserRolesMapping()
    {
        // Reads every user-role link. A failed read gives an empty list, so every user gets an
        // empty role list.
        APIResult userRolesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES");
        List<Dictionary<string, object>> userRoles = userRolesResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();

        // Both id sets are built once, before the loop, so each link is checked with a HashSet
        // lookup.
        HashSet<System.Guid> organizationRoleIds = (await RolesOfCallerOrganizationAsync()).Select(r => IdOf(r, "Id")).ToHashSet();
        HashSet<System.Guid> instanceRoleIds = (await AllRolesAsync()).Where(IsInstanceRole).Select(r => IdOf(r, "Id")).ToHashSet();

        Dictionary<System.Guid, List<System.Guid>> mapping = new();

        // A link is kept when its role is an instance role or belongs to the caller's
        // organization. For example, a user holding org role R1 and another organization's role R2
        // maps to [R1].
        foreach (Dictionary<string, object> userRole in userRoles.Where(ur => organizationRoleIds.Contains(IdOf(ur, "Role")) || instanceRoleIds.Contains(IdOf(ur, "Role"))))
        {
            // Parsing the text form accepts Guid or string column values, unlike the unboxing
            // casts in GetUserByRole.
            System.Guid userId = System.Guid.Parse(userRole[UserRoleName].ToString()!);
            System.Guid roleId = System.Guid.Parse(userRole["Role"].ToString()!);

            // Users with no kept link never get an entry, so callers must fall back to an empty
            // list.
            if (!mapping.ContainsKey(userId))
            {
                mapping[userId] = new List<System.Guid>();
            }

            mapping[userId].Add(roleId);
        }

        return mapping;
    }

    /// <summary>
    /// Filters users by a text matched against the searchable user columns.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> FilterUsers(string filterText)
    {
        // Always reads the whole users table; the filtering is done in memory.
        APIResult usersResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS");
        List<Dictionary<string, object>>? users = usersResult.Data as List<Dictionary<string, object>>;

        List<Dictionary<string, object>> filtered = new();

        if ((users?.Count ?? 0) > 0)
        {
            // With empty or whitespace text every row is kept. Otherwise a row is kept if any
            // column in SearchableUserColumns is present, not null, and contains the text ignoring
            // case; for example "ann" matches "Joanne".
            filtered = users!.Where(item => string.IsNullOrWhiteSpace(filterText) || SearchableUserColumns.Any(column => item.TryGetValue(column, out object? value) && value is not null && (value.ToString()?.Contains(filterText, System.StringComparison.OrdinalIgnoreCase) ?? false))).ToList();
        }

        return filtered;
    }

    /// <summary>
    /// Returns one user by id, with the same root and directory rules as GetUsers.
    /// </summary>
    public async Task<APIResult> GetUser(object obj)
    {
        try
        {
            GetUserByIdModel model = ActionHelper.DeserializeSingleValue<GetUserByIdModel>(obj)!;

            // model is dereferenced without a null check; a null payload throws and ends in the
            // generic catch.
            System.Guid id = model.Id;

            // The root user is never returned, even by id.
            if (await IsRootUser(id))
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).CANNOT_FETCH_ROOT_USER.GetAPIResult();
            }

            // Only callers with instance access see every user; everyone else
            // sees the members of their directory.
            HashSet<System.Guid>? visibleUsers = await Abstractions.Providers.Authorization.InstanceAccess.HasAsync(_componentContext, CurrentUserId(), "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_GET_USERS", GetCode()) ? null : await DirectoryMemberIdsAsync(null);
            // An id outside the caller's directory gets the same USER_NOT_FOUND as an id that does
            // not exist.
            if (visibleUsers is not null && !visibleUsers.Contains(id))
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
            }

            // The whole table is loaded and searched in memory, not queried by Id.
            APIResult usersResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS");

            List<Dictionary<string, object>>? users = usersResult.Data as List<Dictionary<string, object>>;

            Dictionary<System.Guid, List<System.Guid>> userRolesMapping = await GetUserRolesMapping();

            // Rows are matched by parsing the text of their Id. If several rows share an id,
            // FirstOrDefault keeps the first.
            Models.IdentityAuthenticationPluginUser? user = users!.Where(user => System.Guid.Parse(user["Id"].ToString()!) == id).Select(user => new Models.IdentityAuthenticationPluginUser
            {
                Username = user["Username"].ToString()!,
                Fullname = user["Fullname"].ToString()!,
                Email = user["Email"].ToString()!,
                Address = user["Address"]?.ToString()!,
                EmailVerified = bool.Parse(user["EmailVerified"].ToString()!),
                Phone = user["Phone"]?.ToString()!,
                Id = id,
                RoleIds = userRolesMapping.ContainsKey(id) ? userRolesMapping[id] : new List<System.Guid>()
            }).FirstOrDefault();

            if (user is null)
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
            }

            return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).USERS_FETCHED.GetAPIResult(user);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    // Actor actions are best-effort: a failure is recorded in the server
    // log - never surfaced to the caller.
    private async Task RunUserActorActionAsync(string action, System.Guid userId)
    {
        // Sends the user id as the only payload entry of the named action.
        try
        {
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = action,
                Data = new System.Collections.Generic.Dictionary<string, object?>
                {
                    { "UserId", userId },
                }
            });
            // A failed result is logged as a warning with its error code and message, and the
            // method returns normally.
            if (!result.Success)
            {
                _logger.LogWarning("[Actors] {Action} for user {User} failed: {Code} {Message}", action, userId, result.ErrorCode, result.Message);
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "[Actors] {Action} for user {User} failed", action, userId);
        }
    }
}
