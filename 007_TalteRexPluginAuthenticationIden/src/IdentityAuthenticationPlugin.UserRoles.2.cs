/*
 * Reads user, role and user-role link rows through GetRecordsActionResult and turns them into
 * APIResult responses for role lookup, user listing, availability checks, audit queries and
 * verification email. GetUserRoles collects a user's role ids from the link table and then filters
 * the full roles table in memory. GetUsers uses GetUserRolesMapping to attach a RoleIds list to
 * every user row. SendVerificationEmail loads a user by id and passes that row to
 * UserVerification, which stores a token record, signs a JWT with the same token id and expiry,
 * fills an email template with branding values and sends it through the email provider action.
 * Most public methods return a TalteRexException's own result and turn any other exception into a
 * logged generic error.
 */
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Core.Services;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authentication.Constants;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Plugin.Authentication.Identity.AuthenticationConstants;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Models;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using TalteRex.Abstractions.Core.Services.Actions;
using TalteRex.Abstractions.Providers.Branding;
using TalteRex.Abstractions.Providers.Media;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {

        // *******************
        // JWT Functions
        // *******************

        private async Task<APIResult> GetUserRoles(Guid Id)
        {
            // The stopwatch is never reset, so the second trace line prints the total time since
            // method start, including the first query.
            var trace = Stopwatch.StartNew();
            try
            {

                // Filters link rows on the User column, so only this user's role assignments come
                // back.
                List<DatabaseQuerySearchItem> userRolesCondition = new List<DatabaseQuerySearchItem> {
                new DatabaseQuerySearchItem
                {
                    Name = "User",
                    Condition = AttributeCondition.Equal,
                    Value = Id
                }
             };
                // Builds the link-table query from the filter above; any failed result is returned
                // to the caller unchanged.
                var actionResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", attributeSearchList: userRolesCondition);
                Console.WriteLine($"[AuthTrace] Identity.GetUserRoles UserRoles success={actionResult.Success} +{trace.ElapsedMilliseconds}ms");

                if (!actionResult.Success)
                    return actionResult;

                // If Data is not a list of row dictionaries, it is treated as an empty list, which
                // leads to USER_NOT_FOUND below.
                var roleRecords = actionResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
                // TryGetGuid drops rows whose Role value cannot be read as a Guid, so one
                // malformed link row does not abort the lookup; for example, Role values A, a bad
                // value and B give [A, B].
                var userRoleIds = roleRecords
                    .Select(x => TryGetGuid(x, "Role"))
                    .Where(id => id.HasValue)
                    .Select(id => id!.Value)
                    .ToList() ?? new List<Guid>();

                // The branch depends on the number of link rows, not on parsed ids. Zero link rows
                // returns USER_NOT_FOUND without reading the users table. If rows exist but none
                // parse, the roles table is still loaded and the result is ROLES_NOT_FOUND.
                if ((roleRecords?.Count ?? 0) > 0)
                {
                    // Loads every role without a filter and matches in memory, so cost grows with
                    // the total number of roles, not the user's.
                    var rolesActionResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_ROLES");
                    Console.WriteLine($"[AuthTrace] Identity.GetUserRoles Roles success={rolesActionResult.Success} +{trace.ElapsedMilliseconds}ms");

                    if (!rolesActionResult.Success)
                        return rolesActionResult;

                    // A null here means Data was not a list of rows; that case is reported as
                    // ROLES_NOT_FOUND.
                    var roles = rolesActionResult.Data as List<Dictionary<string, object>>;
                    if (roles == null)
                    {
                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ROLES_NOT_FOUND.GetAPIResult();
                    }

                    // Returns whole role rows rather than ids. Output follows the roles table
                    // order, and a role linked twice still appears once, because the filter runs
                    // over roles, not over links.
                    var userRoles = roles.Where(x =>
                    {
                        var roleId = TryGetGuid(x, "Id");
                        return roleId.HasValue && userRoleIds.Contains(roleId.Value);
                    }).ToList();

                    if (userRoles.Count > 0)
                    {
                        return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).ROLES_FOUND.GetAPIResult(data: userRoles);
                    }
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ROLES_NOT_FOUND.GetAPIResult();
                }
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                // Framework exceptions already carry a coded result, so they pass through without
                // logging.
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Any other exception is logged and its message is placed in the generic error
                // result.
                this._logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Public entry point that delegates unchanged to the private lookup.
        /// </summary>
        public async Task<APIResult> GetUserRolesById(Guid id)
        {
            return await this.GetUserRoles(id);
        }

        private async Task<APIResult> UserVerification(Dictionary<string, object> data, HttpContext? httpContext)
        {
            try
            {
                // Shallow copy, so removing Password and adding Status and VerificationToken do
                // not change the caller's row; the values themselves are shared.
                Dictionary<string, object>? result = data.ToDictionary(entry => entry.Key, entry => entry.Value);
                result.Remove("Password");

                // The same id is stored in the token record and embedded in the JWT, and the same
                // expiry is used for both, which ties the emailed token to its stored record.
                Guid uuid = Guid.NewGuid();

                // The row must contain an Id that parses as a Guid; otherwise the exception
                // reaches the generic catch and no token is written.
                Guid userId = Guid.Parse((result["Id"].ToString()) ?? Guid.Empty.ToString());
                // Validity is one day in UTC; a request at 10:00 UTC expires at 10:00 UTC the next
                // day.
                DateTime expiryDate = DateTime.UtcNow.AddDays(1);

                // The record is written before the JWT is generated, so a stored record exists for
                // the token id the JWT carries.
                await this.InsertUserTokenRecord(
                    userId,
                    tokenId: uuid,
                    tokenExpiryDate: expiryDate,
                    type: TalteRexTokenTypesConstant.VerificationToken,
                    httpContext: httpContext);

                // The role-based JWT data is built from the copy, which no longer holds Password.
                string? verificationJWT = TalteRex.Plugin.Authentication.Identity.Helpers.JWT.GenerateVerificationJWT(
                    userData: await this.GetUserRoleBasedJWTData(result),
                    tokenId: uuid,
                    expiryTokenDate: expiryDate,
                    componentContext: _componentContext);

                // Dictionary.Add throws ArgumentException if the row already has a Status or
                // VerificationToken key; that exception ends in the generic error result.
                result.Add("Status", "NOT_VERIFIED");
                result.Add("VerificationToken", verificationJWT);
                Dictionary<string, object> emailVerificationTemplate = new Dictionary<string, object>();

                // Loads every template and picks the first whose Name is exactly "Email
                // Verification", compared case-sensitively. A row without a Name key makes the
                // indexer throw.
                var templatesResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_EMAIL_TEMPLATES");
                if (templatesResult.Success)
                {
                    if ((templatesResult.Data as List<Dictionary<string, object>>)?.Count() > 0)
                    {
                        var templates = templatesResult.Data as List<Dictionary<string, object>>;
                        if (templates != null && templates.Any(template => template["Name"].ToString() == "Email Verification"))
                        {
                            emailVerificationTemplate = templates.First(template => template["Name"].ToString() == "Email Verification");
                        }
                    }
                }
                // If no template matched, the request stays empty and is still sent below, with no
                // receivers, subject or body set.
                EmailRequest? emailRequest = new EmailRequest();
                if (emailVerificationTemplate?.Count() > 0)
                {
                    string? html = emailVerificationTemplate["Body"].ToString() ?? "";
                    string? brandingName = "";
                    string? brandingLogo = "";
                    // This host value serves both as AppUrl and as the base of the verification
                    // link.
                    var host = AllowedOrigin(httpContext);
                    var brandSettingsRequest = new TalteRexComponentActionRequest
                    {
                        Action = BrandingProviderActionsExtension.Branding(ProviderActionsExtension.Provider(Actions.Get())).GetBrandSettings
                    };

                    // Branding comes from the provider action. When its Data is not a dictionary,
                    // a fixed default name is used and the logo stays empty.
                    var brandSettings = (await this._componentContext.Actions.RunAction(brandSettingsRequest))?.Data as Dictionary<string, object>;
                    if (brandSettings != null)
                    {
                        if (brandSettings.TryGetValue("OBROVIK_BRANDING_NAME", out var name))
                            brandingName = name?.ToString() ?? string.Empty;

                        if (brandSettings.TryGetValue("OBROVIK_BRANDING_LOGO", out var logoId))
                        {
                            var logoIdStr = logoId?.ToString();
                            // The logo is fetched only when the stored value parses as a Guid;
                            // otherwise the AppLogo placeholder becomes an empty string.
                            if (!string.IsNullOrWhiteSpace(logoIdStr) && Guid.TryParse(logoIdStr, out var logoGuid))
                            {
                                brandingLogo = await this.FetchLogo(logoGuid);
                            }
                        }
                    }
                    else
                    {
                        brandingName = "Dorravel Workspace";
                    }

                    if (!string.IsNullOrWhiteSpace(html))
                    {
                        // Username uses Fullname when that value is not null and falls back to
                        // Username; for example, Fullname null and Username "jdoe" give "jdoe".
                        // Both keys must exist in the row, and PreHeader is always blanked. The
                        // link has the form host + "/auth/verify?token=" + JWT.
                        html = html.Replace("${Username}", result["Fullname"] != null ? result["Fullname"].ToString() : result["Username"].ToString())
                            .Replace("${AppName}", brandingName)
                            .Replace("${AppUrl}", host)
                            .Replace("${PreHeader}", "")
                            .Replace("${AppLogo}", brandingLogo)
                            .Replace("${Url}", host + "/auth/verify?token=" + verificationJWT);
                    }

                    // Add emailReceivers
                    if (emailRequest.Receivers == null)
                    {
                        // Receivers starts as null on a new request, so the list is created before
                        // the user's Email is added.
                        emailRequest.Receivers = new List<string>();
                    }
                    emailRequest.Receivers.Add(result["Email"].ToString() ?? "");

                    // Add Subject
                    emailRequest.Subject = emailVerificationTemplate["Subject"].ToString() ?? "";

                    // Add body
                    emailRequest.Body = html ?? "";
                }

                // The send action runs whether or not a template was found; only the request
                // contents differ.
                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = EmailProviderActionsExtension.Email(ProviderActionsExtension.Provider(Actions.Get())).SendEmailAsync,
                    Data = new SendEmailAsyncModel { EmailRequest = emailRequest }
                };

                // A failed provider result is returned as is, so the caller sees the email
                // provider's own error.
                var response = await this._componentContext.Actions.RunAction(actionRequest);
                if (response.Success)
                {
                    return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).VERIFICATION_EMAIL_SEND.GetAPIResult();
                }
                else
                {
                    return response;
                }
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Looks up a media row by Id with a case-insensitive condition and wraps its Data value in
        /// a base64 data URI string.
        /// </summary>
        private async Task<string> FetchBrandingLogo(Guid mediaId)
        {
            List<DatabaseQuerySearchItem> userRolesCondition = new List<DatabaseQuerySearchItem> {
                new DatabaseQuerySearchItem
                {
                    Name = "Id",
                    Condition = AttributeCondition.Equal,
                    Value = mediaId,
                    CaseSensitive = false
                }
             };
            List<Dictionary<string, object>>? queryResult = (await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_MEDIA_MEDIA", attributeSearchList: userRolesCondition)).Data as List<Dictionary<string, object>>;
            // If Data is not a list, queryResult is null and the URI ends with an empty payload;
            // an empty list makes the [0] index throw.
            return $"data:image/;base64,{queryResult?[0]?["Data"]}";
        }

        public async Task<APIResult> IsUsernameAvailable(string username)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(username))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USERNAME_NOT_PROVIDED.GetAPIResult();
                }

                // The whole users table is loaded and compared in memory using current-culture
                // lowercasing; for example, "Alice" matches a stored "alice" and is reported
                // unavailable.
                string usernameLower = username.ToLower();
                // The cast and the (string) casts throw if Data is not a list or if a Username
                // value is not a string; a null Username makes ToLower throw. All of these end in
                // the generic error result.
                var users = (List<Dictionary<string, object>>)(await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_USERS")).Data;
                if (users.ToList().Any(x => ((string)x["Username"]).ToLower() == usernameLower))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USERNAME_NOT_AVAILABLE.GetAPIResult();
                }

                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).USERNAME_AVAILABLE.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> IsEmailAvailable(string email)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(email))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).EMAIL_NOT_PROVIDED.GetAPIResult();
                }

                // Same in-memory, case-insensitive scan as the username check, applied to the
                // Email column.
                string emailLower = email.ToLower();
                var users = (List<Dictionary<string, object>>)(await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_USERS")).Data;
                if (users.ToList().Any(x => ((string)x["Email"]).ToLower() == emailLower))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).EMAIL_NOT_AVAILABLE.GetAPIResult();
                }

                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).EMAIL_AVAILABLE.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// This method has no try/catch, so parse, cast and null errors propagate to the caller.
        /// "Role not found!" is returned only when the roles table has rows and none match the
        /// name. Every other miss returns "User not found", including failed queries, empty tables
        /// and a role with no users.
        /// </summary>
        public async Task<APIResult> GetUserByRole(string role)
        {
            var rolesResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_ROLES");
            if (rolesResult.Success && rolesResult.Data != null)
            {
                if ((rolesResult.Data as List<Dictionary<string, object>>)?.Count > 0)
                {
                    var roles = rolesResult.Data as List<Dictionary<string, object>>;
                    // Role names are compared case-insensitively; a null role argument makes
                    // ToLower throw.
                    if (roles!.Any(r => r["Name"].ToString().ToLower() == role.ToLower()))
                    {
                        var roleId = roles.FirstOrDefault(r => r["Name"].ToString().ToLower() == role.ToLower())?["Id"]?.ToString();
                        // Guid.Parse throws if the matched role's Id is not Guid text.
                        Guid role_id = string.IsNullOrWhiteSpace(roleId) ? Guid.Empty : Guid.Parse(roleId);
                        if (role_id != Guid.Empty)
                        {
                            var userRolesResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES");
                            if (userRolesResult.Success && userRolesResult.Data != null)
                            {
                                if ((userRolesResult.Data as List<Dictionary<string, object>>)?.Count > 0)
                                {
                                    var userRoles = userRolesResult.Data as List<Dictionary<string, object>>;
                                    // The direct (Guid) casts require Role and User to be stored
                                    // as boxed Guids; a string value throws InvalidCastException.
                                    // This differs from the TryGetGuid parsing used in
                                    // GetUserRoles.
                                    var userIds = userRoles!.Where(userRole => (Guid)userRole["Role"] == role_id).Select(user => ((Guid)user["User"])).ToList();

                                    if (userIds?.Count > 0)
                                    {
                                        var usersResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_USERS");
                                        if (usersResult.Success && usersResult.Data != null)
                                        {
                                            if ((usersResult.Data as List<Dictionary<string, object>>)?.Count > 0)
                                            {
                                                // Keeps the user rows whose Id is linked to the
                                                // role, in users-table order.
                                                var users = (usersResult.Data as List<Dictionary<string, object>>)!.Where(user => userIds.Contains((Guid)user["Id"])).ToList();
                                                if (users?.Count > 0)
                                                {
                                                    return new APIResult
                                                    {
                                                        Success = true,
                                                        Message = "User loaded successfully!",
                                                        Data = users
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

        public async Task<APIResult> SendVerificationEmail(object obj)
        {
            try
            {
                // A missing or unreadable Id becomes Guid.Empty, and the query then returns
                // CANNOT_SEND_EMAIL unless some row has that id.
                var actionModel = ActionHelper.DeserializeSingleValue<SendVerificationEmailModel>(obj);
                Guid id = actionModel?.Id ?? Guid.Empty;
                // The context may be null outside a request; it is passed to both the query and
                // UserVerification, which uses it for the token record and the link host.
                HttpContext? httpContext = this._contextAccessor?.HttpContext;
                List<DatabaseQuerySearchItem> attributeSearchList = new List<DatabaseQuerySearchItem> {
                    new DatabaseQuerySearchItem {
                        Name = "Id",
                        Condition = AttributeCondition.Equal,
                        Value = id,
                        CaseSensitive = false
                    }
                };
                var findUserResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_USERS", attributeSearchList: attributeSearchList, httpContext: httpContext);
                if (!findUserResult.Success)
                {
                    return findUserResult;
                }
                List<Dictionary<string, object>>? findUserResultData = findUserResult.Data as List<Dictionary<string, object>>;
                if ((findUserResultData?.Count ?? 0) > 0)
                {
                    // Only the first matching row is used to build and send the verification
                    // email.
                    return await this.UserVerification(findUserResultData![0], httpContext);
                }
                else
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).CANNOT_SEND_EMAIL.GetAPIResult();
                }
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        // *******************
        // SignUp and SignIn Actions
        // *******************

        public async Task<APIResult> GetRoles(object obj)
        {
            try
            {
                // The argument is not read. Only a null Data counts as no roles, so an empty list
                // still returns ROLES_FOUND.
                APIResult actionResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_ROLES");

                if (actionResult.Success && actionResult.Data != null)
                {
                    return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).ROLES_FOUND.GetAPIResult(data: actionResult.Data);
                }

                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).NO_ROLES_FOUND.GetAPIResult();

            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> GetAuthAuditLog(object obj)
        {
            try
            {
                // Returns every row of the tokens table without filtering; as with roles, an empty
                // list still counts as found.
                APIResult actionResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_TOKENS");

                if (actionResult.Success && actionResult.Data != null)
                {
                    return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).AUTH_AUDIT_LOGS_FOUND.GetAPIResult(data: actionResult.Data);
                }

                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).AUTH_AUDIT_LOGS_NOT_FOUND.GetAPIResult();

            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> GetUsers(object obj)
        {
            try
            {
                APIResult actionResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_USERS");

                if (actionResult.Success && actionResult.Data != null)
                {
                    // Rows are changed in place to add RoleIds. If Data is not a list, it is
                    // returned unchanged without RoleIds.
                    var users = actionResult.Data as List<Dictionary<string, object>>;
                    if (users != null)
                    {
                        // One query for all links replaces a separate lookup per user.
                        var userRolesMapping = await GetUserRolesMapping();

                        foreach (var user in users)
                        {
                            var userIdStr = user["Id"].ToString();
                            // Users with an unparsable Id or no link rows get an empty list, so
                            // every returned row has a RoleIds key; a user with two link rows gets
                            // two ids.
                            if (Guid.TryParse(userIdStr, out var userId) && userRolesMapping.TryGetValue(userId, out var roleIds))
                            {
                                user["RoleIds"] = roleIds;
                            }
                            else
                            {
                                user["RoleIds"] = new List<Guid>();
                            }
                        }
                    }

                    return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).USERS_FOUND.GetAPIResult(data: actionResult.Data);
                }

                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).NO_USERS_FOUND.GetAPIResult();

            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Groups link rows by User into lists of role ids. For example, rows (U1,R1), (U1,R2) and
        /// (U2,R1) give {U1:[R1,R2], U2:[R1]}, and a duplicated link row yields a duplicate id.
        /// </summary>
        private async Task<Dictionary<Guid, List<Guid>>> GetUserRolesMapping()
        {
            var allUserRolesResult = await GetRecordsActionResult(tableName: "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES");
            var allUserRoles = allUserRolesResult.Data as List<Dictionary<string, object>>;

            var userRolesMapping = new Dictionary<Guid, List<Guid>>();
            // A null Data makes this loop throw. Guid.Parse also throws on malformed values, and
            // in GetUsers either failure becomes the generic error.
            foreach (var userRole in allUserRoles)
            {
                var userId = Guid.Parse(userRole["User"].ToString());
                var roleId = Guid.Parse(userRole["Role"].ToString());

                if (!userRolesMapping.ContainsKey(userId))
                {
                    userRolesMapping[userId] = new List<Guid>();
                }
                userRolesMapping[userId].Add(roleId);
            }

            return userRolesMapping;
        }
    }
}
