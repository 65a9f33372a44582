/*
 * Verifies the current session, e-mails account owners about sign-ins from new devices, checks the
 * plan's user cap and keeps each organization's standard roles in place. All data access goes
 * through the component action pipeline, either directly or through InsertRecordActionResult and
 * GetRecordsActionResult, which build insert and query models for a named collection. VerifyToken
 * tries three sources in a fixed order (the authenticated principal, the user cookie, then the
 * refresh-token cookie) and answers from the first one that resolves a user id. The role helpers
 * build on each other: EnsureStandardRolesAsync creates missing roles, RolesOfOrganizationAsync
 * filters the role table, and GiveRoleNamesInOrganizationAsync turns names into ids before
 * GiveRolesInOrganizationAsync inserts only new, valid assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Branding;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Sends the "new device sign-in" notification to the account owner. Fire-and-forget safe:
        /// never throws so a mail problem can't fail the login itself.
        /// </summary>
        private async Task SendNewDeviceEmailAsync(Dictionary<string, object> user, HttpContext httpContext)
        {
            // The catch also covers the template and branding lookups, not only the send, so a
            // missing template key or a failing brand action is logged instead of raised.
            try
            {
                var email = user.TryGetValue("Email", out var u) ? u?.ToString() : null;
                // With no address there is nothing to send, and returning here skips every
                // template and branding action call.
                if (string.IsNullOrWhiteSpace(email))
                    return;

                var templateRes = await GetEmailTemplatesResult();
                Dictionary<string, object> template = new Dictionary<string, object>();
                if (templateRes.Success)
                {
                    var templates = templateRes.Data as List<Dictionary<string, object>>;
                    // Templates are matched by exact, case-sensitive name, and the first match
                    // wins. Every row needs a non-null Name, because the indexer and ToString run
                    // on each row.
                    if (templates != null && templates.Any(t => t["Name"].ToString() == "New Device Sign-In"))
                        template = templates.First(t => t["Name"].ToString() == "New Device Sign-In");
                }
                // An empty dictionary means "not found", which is what remains when the lookup
                // fails or nothing matches.
                if ((template?.Count ?? 0) == 0)
                {
                    _logger.LogInformation("Skipping new-device email: no 'New Device Sign-In' email template configured.");
                    return;
                }

                // A null Body becomes an empty string, and an empty string skips the placeholder
                // replacement below.
                var html = template["Body"]?.ToString() ?? "";

                // Branding (AppName + logo).
                string brandingName = "Dorravel Workspace";
                string brandingLogo = "";
                // The request's Origin header serves as the app URL. With no HttpContext the whole
                // chain yields null and falls back to an empty string, so ${Url} becomes just the
                // sessions path.
                var host = httpContext?.Request?.Headers["Origin"].ToString() ?? "";
                var brandSettingsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Branding().GetBrandSettings
                });
                // The default name and the empty logo stay unless the brand action returns a
                // dictionary. The logo is fetched only when the setting parses as a Guid, so any
                // other value leaves it empty.
                if (brandSettingsResult?.Data is Dictionary<string, object> brandValues)
                {
                    if (brandValues.TryGetValue("OBROVIK_BRANDING_NAME", out var n) && n != null)
                        brandingName = n.ToString() ?? brandingName;
                    if (brandValues.TryGetValue("OBROVIK_BRANDING_LOGO", out var l))
                    {
                        var logoIdStr = l?.ToString();
                        if (!string.IsNullOrWhiteSpace(logoIdStr) && Guid.TryParse(logoIdStr, out var logoId))
                            brandingLogo = await FetchBrandingLogo(logoId);
                    }
                }

                // Device and IP are taken from the same request as the Origin header, so the mail
                // describes the sign-in currently being handled.
                var device = ComputeDeviceFingerprint(httpContext);
                var ip = GetClientIp(httpContext);
                var fullname = user.TryGetValue("Fullname", out var fn) ? (fn?.ToString() ?? "") : "";
                var username = user.TryGetValue("Username", out var un) ? (un?.ToString() ?? "") : "";

                if (!string.IsNullOrWhiteSpace(html))
                {
                    // Each token is replaced literally with String.Replace. The greeting prefers
                    // the full name and falls back to the username, the IP falls back to
                    // "unknown", ${PreHeader} is always cleared, and the time is UTC in the
                    // universal sortable "u" format ending in Z.
                    html = html.Replace("${Username}", !string.IsNullOrWhiteSpace(fullname) ? fullname : username)
                               .Replace("${AppName}", brandingName)
                               .Replace("${AppUrl}", host)
                               .Replace("${PreHeader}", "")
                               .Replace("${AppLogo}", brandingLogo)
                               .Replace("${Device}", device)
                               .Replace("${IpAddress}", string.IsNullOrWhiteSpace(ip) ? "unknown" : ip)
                               .Replace("${SignInTime}", DateTime.UtcNow.ToString("u"))
                               .Replace("${Url}", host + "/plugin/identity/sessions");
                }

                // The Subject key must exist in the template row; a null value falls back to the
                // fixed subject line.
                var emailRequest = new EmailRequest
                {
                    Subject = template["Subject"]?.ToString() ?? "New sign-in to your account",
                    Body = html,
                    Receivers = new List<string> { email }
                };

                // The send result is not inspected; only exceptions reach the log.
                await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Email().SendEmailAsync,
                    Data = new SendEmailAsyncModel() { EmailRequest = emailRequest }
                });
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to send new-device sign-in email");
            }
        }

        /// <summary>
        /// Wraps the database insert action. The collection, data and optional userId go onto the
        /// model, and the action's APIResult is returned unchanged.
        /// </summary>
        public async Task<APIResult> InsertRecordActionResult(string collection, Dictionary<string, object> data, Guid? userId = null)
        {
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel()
                {
                    Collection = collection,
                    Data = data,
                    UserId = userId,
                },
            });
        }

        /// <summary>
        /// Only non-null parameters and select settings overwrite the model, so a null argument
        /// keeps whatever GetRecordsModel starts with.
        /// </summary>
        public async Task<APIResult> GetRecordsActionResult(
            string collection,
            List<DatabaseQuerySearchItem>? parameters = null,
            SelectSettings? selectSettings = null,
            HttpContext? httpContext = null
        )
        {
            var data = new GetRecordsModel()
            {
                Collection = collection,
            };

            if (parameters != null)
                data.Parameters = parameters;

            if (selectSettings != null)
                data.SelectSettings = selectSettings;

            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = data,
            });
        }

        /// <summary>
        /// Returns the first decisive answer from three sources tried in order. A source that
        /// yields a user id but finds no record ends the search with an error instead of falling
        /// through to the next source.
        /// </summary>
        public async Task<APIResult> VerifyToken()
        {
            try
            {
                HttpContext? httpContext = _contextAccessor.HttpContext;

                // An authenticated principal takes priority. When there is no context an empty
                // ClaimsPrincipal is passed, and Guid.Empty from GetUserId moves the check on to
                // the cookies.
                Guid userId = (Guid)GetUserId(httpContext?.User ?? new ClaimsPrincipal()).Data!;
                if (userId != Guid.Empty)
                {
                    var parameters = new List<DatabaseQuerySearchItem>(){
                    new DatabaseQuerySearchItem(){
                        Name = "Id",
                        Condition = AttributeCondition.Equal,
                        Value = userId
                    }
                };

                    APIResult res = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", parameters);
                    if (!res.Success)
                        return res;

                    List<Dictionary<string, object>> users = res.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();

                    if (users?.Count > 0)
                    {
                        // Password and Photo are removed from a copy, so the fetched record itself
                        // is untouched and those fields are not returned; IsRoot is added for the
                        // caller.
                        var filteredUser = new Dictionary<string, object>(users[0]);
                        filteredUser.Remove("Password");
                        filteredUser.Remove("Photo");
                        filteredUser["IsRoot"] = await IsRootUser(userId);
                        return SuccessCodes.Get().Authentication().USER_LOADED.GetAPIResult(filteredUser);
                    }
                    return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
                }

                if (httpContext?.Request.Cookies != null)
                {
                    // The second source is the user cookie. An expired token ends the check at
                    // once with SESSION_EXPIRED, so in that case the refresh-token cookie is never
                    // consulted.
                    if (httpContext.Request.Cookies.TryGetValue(TalteRexCookie.AccessToken.ToString(), out var userAccessToken) && !string.IsNullOrWhiteSpace(userAccessToken))
                    {
                        if (JWT.IsJWTExpired(userAccessToken))
                            return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

                        // A token that yields no id falls through to the refresh-token check
                        // below.
                        userId = JWT.GetUserId(userAccessToken);

                        if (userId != Guid.Empty)
                        {
                            var parameters = new List<DatabaseQuerySearchItem>()
                            {
                                new DatabaseQuerySearchItem(){
                                    Name = "Id",
                                    Condition = AttributeCondition.Equal,
                                    Value = userId
                                }
                            };

                            APIResult res = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", parameters);
                            if (!res.Success)
                                return res;

                            List<Dictionary<string, object>> users = res.Data as List<Dictionary<string, object>>;

                            if (users?.Count > 0)
                            {
                                var user = users[0];

                                // Unlike the other two branches, this one hands the raw record and
                                // the live context to GetUserInfo to build the response.
                                return await GetUserInfo(user, httpContext!);
                            }
                            return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult();
                        }
                    }
                }
                if (httpContext?.Request.Cookies != null)
                {
                    // The third source is the refresh-token cookie, used only when the key exists
                    // and holds a non-blank value.
                    if (httpContext.Request.Cookies.Keys.Contains(TalteRexCookie.RefreshToken.ToString()))
                    {
                        if ((!string.IsNullOrWhiteSpace(httpContext.Request.Cookies[TalteRexCookie.RefreshToken.ToString()])))
                        {
                            var rt = httpContext.Request.Cookies[TalteRexCookie.RefreshToken.ToString()];
                            // An expired refresh token returns before any lookup; an unexpired one
                            // is resolved to a user id by GetUserIdFromRefreshToken.
                            if (!string.IsNullOrWhiteSpace(rt) && JWT.IsJWTExpired(rt))
                                return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

                            userId = await GetUserIdFromRefreshToken(httpContext);

                            if (userId != Guid.Empty)
                            {
                                var parameters = new List<DatabaseQuerySearchItem>(){
                                    new DatabaseQuerySearchItem(){
                                        Name = "Id",
                                        Condition = AttributeCondition.Equal,
                                        Value = userId
                                    }
                                };

                                APIResult res = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", parameters);
                                if (!res.Success)
                                    return res;

                                List<Dictionary<string, object>> users = res.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();

                                if (users?.Count > 0)
                                {
                                    var filteredUser = new Dictionary<string, object>(users[0]);
                                    filteredUser.Remove("Password");
                                    filteredUser.Remove("Photo");
                                    filteredUser["IsRoot"] = await IsRootUser(userId);
                                    return SuccessCodes.Get().Authentication().USER_LOADED.GetAPIResult(filteredUser);
                                }
                                else
                                {
                                    return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult();
                                }
                            }
                            else
                            {
                                // In this branch a refresh token that resolves to no id is
                                // reported as USER_NOT_FOUND, while a missing record is reported
                                // as SESSION_NOT_FOUND.
                                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
                            }
                        }
                    }
                }

                // Reached when no source yields an id, for example with no cookies at all, or with
                // an access cookie whose id is empty and no refresh cookie.
                return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult();
            }
            catch (TalteRexException coe)
            {
                // Domain exceptions carry their own APIResult; any other exception is logged and
                // returned as a generic error with its message.
                return coe.GetAPIResult();
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, exc.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
            }
        }

        public async Task<bool> IsUserLimitReached()
        {
            int currentUsers = await GetCurrentUserCount();

            // The cap is the instance entitlement "max users" (OBROVIK_IDENTITY_MAX_USERS) from the
            // plan. Absent/unset means unlimited.
            var maxUsersEntitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_IDENTITY_MAX_USERS");
            // GetInt is called with int.MaxValue as its fallback, and a missing entitlement also
            // yields int.MaxValue. Example: with a cap of 10, 10 users gives true and 9 gives
            // false.
            int maxUsers = maxUsersEntitlement?.GetInt(int.MaxValue) ?? int.MaxValue;

            // Reached when the current number of users has hit the cap: no more users allowed.
            return currentUsers >= maxUsers;
        }

        private async Task<int> GetCurrentUserCount()
        {
            // Users are counted by loading the whole users collection with no filter. A result
            // that is not a list counts as zero users.
            var rolesObtained = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel() { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS" }
            });

            var users = rolesObtained.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();

            return users.Count;
        }

        // --- Standard roles per organization ---------------------------------

        private async Task<APIResult> AddStandardRolesToEveryOrganizationAsync()
        {
            // Shadow organizations are skipped. Every other organization gets its missing standard
            // roles, and the admin subject sync runs once after all organizations are processed.
            foreach (var org in await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS"))
            {
                if (FlagOf(org, "IsShadow")) continue;
                await EnsureStandardRolesAsync(IdOf(org, "Id"));
            }
            await SyncOrganizationAdminSubjectAsync();

            // VERSION_UPDATED is returned even when single inserts fail, because
            // EnsureStandardRolesAsync only logs those failures.
            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }

        /// <summary>
        /// The candidate is trimmed and compared case-insensitively against the first item of each
        /// standard role pair. A null name gives null after the null-conditional Trim and so does
        /// not match a non-null entry.
        /// </summary>
        private static bool IsStandardRoleName(string name) =>
            StandardRoles.Any(s => string.Equals(s.Item1, name?.Trim(), StringComparison.OrdinalIgnoreCase));

        private Task<List<Dictionary<string, object>>> AllRolesAsync() => OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ROLES");

        /// <summary>Role of the organization, or one without an organization; instance roles are excluded.</summary>
        private static bool InOrganization(Dictionary<string, object> role, Guid organizationId)
        {
            // A role with an empty Organization is shared and counts for every organization.
            // Example: a shared role matches organizations A and B, while a role of A matches only
            // A.
            if (IsInstanceRole(role)) return false;
            var roleOrganization = IdOf(role, "Organization");
            return roleOrganization == Guid.Empty || roleOrganization == organizationId;
        }

        private async Task<List<Dictionary<string, object>>> RolesOfOrganizationAsync(Guid organizationId) =>
            (await AllRolesAsync()).Where(r => InOrganization(r, organizationId)).ToList();

        /// <summary>
        /// With no caller organization every role is returned, instance roles included, because the
        /// InOrganization filter is skipped.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> RolesOfCallerOrganizationAsync() =>
            CallerOrganizationId() is Guid organizationId
                ? await RolesOfOrganizationAsync(organizationId)
                : await AllRolesAsync();

        private async Task EnsureStandardRolesAsync(Guid organizationId)
        {
            // An empty id means there is no organization to seed, so nothing is inserted.
            if (organizationId == Guid.Empty) return;

            // Roles are read once before the loop. Existence is checked per name only against
            // roles owned by this organization, so a shared role with the same name does not stop
            // the organization's own copy from being created.
            var roles = await AllRolesAsync();
            foreach (var (name, level) in StandardRoles)
            {
                if (roles.Any(r => IdOf(r, "Organization") == organizationId && string.Equals(TextOf(r, "Name"), name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // New roles use their name as the description and are flagged IsStandard. A failed
                // insert is logged, and the remaining names are still tried.
                var result = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", new Dictionary<string, object>
                {
                    { "Id", Guid.NewGuid() },
                    { "Name", name },
                    { "Description", name },
                    { "Level", level },
                    { "Organization", organizationId },
                    { "IsStandard", true },
                });

                if (!result.Success)
                    _logger.LogError("Could not add role {Role} to organization {Organization}: {Error}", name, organizationId, result.ErrorCode);
            }
        }

        private async Task<List<Dictionary<string, object>>> AssignmentsInOrganizationAsync(Guid userId, Guid organizationId)
        {
            // Assignments are fetched by user and then kept only when their Role is one of the
            // organization's roles, shared roles included.
            var roleIds = (await RolesOfOrganizationAsync(organizationId)).Select(r => IdOf(r, "Id")).ToHashSet();
            var assignments = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", Where((UserRoleName, (object)userId)));

            return assignments.Where(ur => roleIds.Contains(IdOf(ur, "Role"))).ToList();
        }

        /// <summary>
        /// Distinct collapses duplicate assignment rows for the same role.
        /// </summary>
        private async Task<List<Guid>> RoleIdsInOrganizationAsync(Guid userId, Guid organizationId) =>
            (await AssignmentsInOrganizationAsync(userId, organizationId)).Select(ur => IdOf(ur, "Role")).Distinct().ToList();

        private async Task GiveRolesInOrganizationAsync(Guid userId, Guid organizationId, IEnumerable<Guid> roleIds)
        {
            // Requested ids are deduplicated and limited to roles valid for the organization that
            // the user does not already hold, so repeating a call adds nothing. Example:
            // requesting {A, A, B, X} with A already held and X belonging to another organization
            // inserts only B.
            var valid = (await RolesOfOrganizationAsync(organizationId)).Select(r => IdOf(r, "Id")).ToHashSet();
            var held = (await RoleIdsInOrganizationAsync(userId, organizationId)).ToHashSet();

            foreach (var roleId in roleIds.Distinct().Where(valid.Contains).Where(id => !held.Contains(id)))
            {
                // The user id goes both into the row and into the insert's userId argument.
                var result = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", new Dictionary<string, object>
                {
                    { UserRoleName, userId },
                    { "Role", roleId },
                }, userId);
                if (!result.Success)
                    _logger.LogError("Could not give role {Role} to user {User}: {Error}", roleId, userId, result.ErrorCode);
            }
        }

        /// <summary>Gives the named roles present in the organization; names it does not have are ignored.</summary>
        private async Task GiveRoleNamesInOrganizationAsync(Guid userId, Guid organizationId, IEnumerable<string> names)
        {
            // Each name maps to at most one id, matched case-insensitively. OrderByDescending on
            // the boolean puts true, meaning the organization's own role, first. An unknown name
            // yields Guid.Empty and is dropped.
            var roles = await RolesOfOrganizationAsync(organizationId);

            // The organization's own role wins over a role without an organization of the same name.
            var ids = names
                .Select(name => roles
                    .Where(r => string.Equals(TextOf(r, "Name"), name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => IdOf(r, "Organization") == organizationId)
                    .Select(r => IdOf(r, "Id"))
                    .FirstOrDefault())
                .Where(id => id != Guid.Empty)
                .ToList();

            // GiveRolesInOrganizationAsync reads the organization's roles again and repeats the
            // validity and already-held checks.
            await GiveRolesInOrganizationAsync(userId, organizationId, ids);
        }
    }
}
