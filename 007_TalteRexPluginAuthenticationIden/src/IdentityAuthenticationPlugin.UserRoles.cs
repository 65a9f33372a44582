/*
 * Resolves which roles a user holds, optionally limited to one organization, and turns role rows
 * into the set of permitted action names through the authorization provider. It also sends the
 * account-verification email and checks whether a username or email is already taken. GetUserRoles
 * reads the user-role link rows, then the whole role collection, and keeps the roles that are
 * linked to the user and pass RoleBelongsTo. GetUserRolesById supplies the organization from the
 * caller's session. Methods that return APIResult never throw: a TalteRexException becomes its own
 * result, and any other exception is logged and mapped to GENERIC.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Providers.Branding;
using TalteRex.Abstractions.Providers.Media;
namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    // Collects role ids + instance-role detection from role rows.
    // organizationId scopes permissions to that organization's roles only (plus global,
    // no-organization roles); null means unrestricted.
    private async Task<List<string>> GetAllowedActionNames(Dictionary<string, object> user, object roles, Guid? organizationId = null)
    {
        try
        {
            // Only entries that expose an "Id" readable as a Guid are collected; other entries are
            // skipped. A roles argument that is null or not enumerable gives an empty list, not an
            // error.
            var roleIds = new List<Guid>();
            var hasInstanceRole = false;
            if (roles is System.Collections.IEnumerable toLoopRoles)
            {
                foreach (var role in toLoopRoles)
                {
                    // The `as IDictionary` cast accepts any dictionary implementation, but the
                    // instance-role check below only runs for entries that are concrete Dictionary
                    // instances.
                    var roleIdObj = (role as IDictionary<string, object>);
                    var roleIdVal = roleIdObj != null && roleIdObj.TryGetValue("Id", out var rv) ? rv : null;
                    // Going through ToString lets both stored Guid values and their string form
                    // parse.
                    if (Guid.TryParse(roleIdVal?.ToString(), out var roleId))
                        roleIds.Add(roleId);

                    // One matching role is enough to set the flag, and nothing resets it
                    // afterwards.
                    if (role is Dictionary<string, object> roleMap && IsInstanceRole(roleMap))
                        hasInstanceRole = true;
                }
            }

            // User fields are converted defensively. A missing or unparseable Id becomes
            // Guid.Empty, EmailVerified counts as true only when its text parses as true, and
            // missing text fields become empty strings.
            var allowedActionResult = await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = AuthorizationProviderActionsExtension.Authorization(ProviderActionsExtension.Provider(Actions.Get())).GetAllowedActionsForUser,
                    Data = new GetAllowedActionsForUserModel
                    {
                        UserId = Guid.TryParse(user.GetValueOrDefault("Id")?.ToString(), out var userGuid) ? userGuid : Guid.Empty,
                        RoleIds = roleIds,
                        IsVerified = bool.TryParse(user.GetValueOrDefault("EmailVerified")?.ToString(), out var ev) && ev,
                        Username = user.GetValueOrDefault("Username")?.ToString() ?? "",
                        Email = user.GetValueOrDefault("Email")?.ToString() ?? "",
                        Fullname = user.GetValueOrDefault("Fullname")?.ToString() ?? "",
                        OrganizationId = organizationId,
                        HasInstanceRole = hasInstanceRole
                    }
                },
                null);
            // The provider must return a dictionary of action-name lists. A failure or any other
            // data shape is written to the console and yields an empty list, so callers see no
            // permissions instead of an exception.
            if (!allowedActionResult.Success || allowedActionResult.Data is not Dictionary<string, List<string>> allowedActionDict)
            {
                Console.WriteLine("[Identity] AllowedActions not loaded: " + allowedActionResult.ErrorCode + " " + allowedActionResult.Message);
                return new List<string>();
            }
            // All lists are flattened and duplicates removed. For example, lists [Read, Write] and
            // [Write, Delete] give Read, Write, Delete.
            return allowedActionDict.Values.SelectMany(x => x).Distinct().ToList();
        }
        catch (Exception ex)
        {
            // Exceptions, including any thrown by the action runner, end the same way as a failed
            // result: a console line and an empty list.
            Console.WriteLine("[Identity] AllowedActions not loaded: " + ex.Message);
            return new List<string>();
        }
    }

    /// <summary>
    /// Reads a field as a Guid whether it is stored as a Guid, as a string, or as another object
    /// whose text is a Guid. A null record, a missing key, a null value or unparseable text all
    /// give null, so callers can filter on HasValue.
    /// </summary>
    private static Guid? TryGetGuid(Dictionary<string, object> record, string key)
    {
        if (record == null || !record.TryGetValue(key, out var raw) || raw == null)
            return null;
        if (raw is Guid g)
            return g;
        if (raw is string s && Guid.TryParse(s, out var p))
            return p;
        return Guid.TryParse(raw.ToString(), out var p2) ? p2 : null;
    }

    // Global roles (Organization null or Guid.Empty) always count.
    private static bool RoleBelongsTo(Dictionary<string, object> role, Guid? organizationId)
    {
        // With no organization filter (null or Guid.Empty), every role is admitted.
        if (!organizationId.HasValue || organizationId.Value == Guid.Empty)
            return true;
        var roleOrg = TryGetGuid(role, "Organization");
        // A role whose Organization is missing, unparseable or Guid.Empty counts as global and
        // passes any filter.
        if (!roleOrg.HasValue || roleOrg.Value == Guid.Empty)
            return true;
        // Otherwise the organizations must match exactly. With filter A, roles of A and global
        // roles pass, but roles of organization B are rejected.
        return roleOrg.Value == organizationId.Value;
    }

    /// <summary>
    /// Maps the session's organization to the nullable form GetUserRoles expects, where Guid.Empty
    /// becomes null, meaning no restriction.
    /// </summary>
    private Guid? CallerOrganizationId()
    {
        var org = SessionOrganizationId(_contextAccessor?.HttpContext);
        return org == Guid.Empty ? null : org;
    }

    /// <summary>
    /// The user's link rows are matched on the UserRoleName column, while the role collection is
    /// read in full and filtered in memory. Results are USER_NOT_FOUND when there are no link rows,
    /// ROLES_NOT_FOUND when the role data is not a list or nothing survives the filter, and
    /// ROLES_FOUND carrying the role rows otherwise.
    /// </summary>
    private async Task<APIResult> GetUserRoles(Guid id, Guid? organizationId = null)
    {
        // The stopwatch only timestamps the trace lines written to the console.
        var trace = Stopwatch.StartNew();
        try
        {
            List<DatabaseQuerySearchItem> userForeignKeys = new()
            {
                new DatabaseQuerySearchItem
                {
                    Name = UserRoleName,
                    Condition = AttributeCondition.Equal,
                    Value = id
                }
            };
            APIResult userRolesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", userForeignKeys);
            Console.WriteLine($"[AuthTrace] Identity.GetUserRoles UserRoles success={userRolesResult.Success} +{trace.ElapsedMilliseconds}ms");
            if (!userRolesResult.Success)
            {
                return userRolesResult;
            }

            var userRolesSource = userRolesResult.Data as List<Dictionary<string, object>>;
            // Link rows whose Role is not a Guid are dropped, and a null source gives an empty
            // list.
            List<Guid> userRoleIds = userRolesSource
                     ?.Select(x => TryGetGuid(x, "Role"))
                     .Where(id => id.HasValue)
                     .Select(id => id!.Value)
                     .ToList() ?? new List<Guid>();
            // This tests the raw link-row count, not userRoleIds. A user whose links all have
            // unparseable Role values therefore still reaches the roles read and ends with
            // ROLES_NOT_FOUND rather than USER_NOT_FOUND.
            if ((userRolesSource?.Count ?? 0) > 0)
            {
                var rolesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES");
                Console.WriteLine($"[AuthTrace] Identity.GetUserRoles Roles success={rolesResult.Success} +{trace.ElapsedMilliseconds}ms");
                if (!rolesResult.Success)
                {
                    return rolesResult;
                }

                var rolesSource = rolesResult.Data as List<Dictionary<string, object>>;
                if (rolesSource == null)
                {
                    return ErrorCodes.Get().Authentication().ROLES_NOT_FOUND.GetAPIResult("");
                }
                // Only this organization's roles (plus global, no-organization roles).
                List<Dictionary<string, object>> roleMaps = rolesSource.Where(x =>
                {
                    var roleId = TryGetGuid(x, "Id");
                    // A role is kept only if it has a parseable Id, that Id is linked to the user,
                    // and it belongs to the requested organization. For example, a user linked to
                    // R1 (organization A) and R2 (global), queried with organization B, gets only
                    // R2.
                    return roleId.HasValue && userRoleIds.Contains(roleId.Value) && RoleBelongsTo(x, organizationId);
                }).ToList();
                if (roleMaps.Count > 0)
                {
                    return SuccessCodes.Get().Authentication().ROLES_FOUND.GetAPIResult(roleMaps);
                }
                else
                {
                    return ErrorCodes.Get().Authentication().ROLES_NOT_FOUND.GetAPIResult("");
                }
            }
            else
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
            }
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// The roles belong to the given user id, but the organization scope comes from the caller's
    /// session.
    /// </summary>
    public async Task<APIResult> GetUserRolesById(Guid id)
    {
        return await GetUserRoles(id, CallerOrganizationId());
    }

    /// <summary>
    /// Copies the user record without its Password, inserts a verification-token row under a fresh
    /// uuid, builds a verification JWT, and emails a link built from a template and branding
    /// settings. If the token row cannot be inserted, no JWT is built and no email is sent.
    /// </summary>
    private async Task<APIResult> UserVerification(Dictionary<string, object> data, HttpContext httpContext)
    {
        try
        {
            // The copy lets Password be removed and Status and VerificationToken be added without
            // touching the caller's dictionary.
            var result = data.ToDictionary(
              entry => entry.Key,
              entry => entry.Value
            );
            result.Remove("Password");
            Guid uuid = Guid.NewGuid();
            // A missing, null or non-Guid Id throws here, and the call ends in the GENERIC result.
            Guid userId = Guid.Parse(result["Id"]!.ToString() ?? Guid.Empty.ToString());
            DateTime expiryDate = DateTime.UtcNow;
            // The same uuid and expiryDate go into both the token row and the JWT, which ties the
            // two together.
            APIResult tokenRecordResult = await InsertUserTokenRecord(userId, uuid, expiryDate, TalteRexTokenTypesConstant.VerificationToken, httpContext);
            if (!tokenRecordResult.Success)
            {
                return tokenRecordResult;
            }
            var verificationJWT = TalteRex.Plugin.Authentication.Identity.Helpers.JWT.GenerateVerificationJWT(await GetUserRoleBasedJWTData(result), uuid, expiryDate, _componentContext);
            // Add throws if data already carried a Status or VerificationToken key, and that also
            // ends in GENERIC.
            result.Add("Status", "NOT_VERIFIED");
            result.Add("VerificationToken", verificationJWT);

            var emailVerificationTemplate = new Dictionary<string, object>();
            var emailTemplatesResult = await GetEmailTemplatesResult();
            // The template is chosen by the Name "Email Verification". An empty list, a failed
            // read or no match leaves the template empty, and if several templates match, the
            // first one wins.
            if (emailTemplatesResult.Success && (emailTemplatesResult.Data as List<Dictionary<string, object>>)?.Count > 0)
            {
                if (emailTemplatesResult.Data is List<Dictionary<string, object>> emailTemplates &&
                  emailTemplates.Any((template) => template["Name"]!.ToString() == "Email Verification")
                )
                {
                    emailVerificationTemplate = emailTemplates.First((template) => template["Name"]!.ToString() == "Email Verification");
                }
            }

            var emailRequest = new EmailRequest();
            // Without a template, the request stays exactly as its default constructor left it and
            // is still passed to the send action below.
            if ((emailVerificationTemplate?.Count ?? 0) > 0)
            {
                var htmlbody = emailVerificationTemplate["Body"]!.ToString() ?? "";
                string? brandingName = "";

                string? brandingLogo = "";
                string? host = AllowedOrigin(httpContext);

                // If the branding call yields null or data that is not a dictionary, the else
                // branch applies a fixed default name and the logo stays empty.
                var brandSettings = (await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = BrandingProviderActionsExtension.Branding(ProviderActionsExtension.Provider(Actions.Get())).GetBrandSettings
                    },
                    null))?.Data as Dictionary<string, object>;

                if (brandSettings is not null)
                {
                    if (brandSettings.TryGetValue("OBROVIK_BRANDING_NAME", out var brandNameValue))
                        brandingName = brandNameValue?.ToString() ?? string.Empty;
                    if (brandSettings.TryGetValue("OBROVIK_BRANDING_LOGO", out var brandLogoValue))
                    {
                        var logoRaw = brandLogoValue?.ToString();
                        // A logo is fetched only when the setting holds a Guid; any other value
                        // leaves the logo empty.
                        if (!string.IsNullOrWhiteSpace(logoRaw) && Guid.TryParse(logoRaw, out var mediaId))
                            brandingLogo = await FetchBrandingLogo(mediaId);
                    }
                }
                else
                {
                    brandingName = "Dorravel Workspace";
                }

                if (!string.IsNullOrWhiteSpace(htmlbody))
                {
                    // ${Username} uses Fullname when that entry is not null, otherwise Username.
                    // ${Url} becomes the host followed by /auth/verify?token= and the JWT. Because
                    // Replace treats a null replacement as empty, a null host simply removes
                    // ${AppUrl}.
                    htmlbody = htmlbody
                            .Replace("${Username}", result["Fullname"] != null ? result["Fullname"]!.ToString()! : result["Username"]!.ToString()!)
                            .Replace("${AppName}", brandingName)
                            .Replace("${AppUrl}", host)
                            .Replace("${PreHeader}", "")
                            .Replace("${AppLogo}", brandingLogo)
                            .Replace("${Url}", host + "/auth/verify?token=" + verificationJWT);
                }


                // The single recipient is the copied record's Email, and Receivers is created
                // first if the request has none.
                if (emailRequest.Receivers == null)
                {
                    emailRequest.Receivers = new List<string>();
                }
                emailRequest.Receivers.Add(result["Email"]!.ToString() ?? "");
                emailRequest.Subject = emailVerificationTemplate["Subject"]!.ToString() ?? "";
                emailRequest.Body = htmlbody ?? "";
            }

            var sendEmailResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
            {
                Action = EmailProviderActionsExtension.Email(ProviderActionsExtension.Provider(Actions.Get())).SendEmailAsync,
                Data = new SendEmailAsyncModel
                {
                    EmailRequest = emailRequest
                }
            }, null);
            // Success is reported with the plugin's own VERIFICATION_EMAIL_SEND code; a failure
            // returns the email provider's result unchanged.
            if (sendEmailResult.Success)
            {
                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).VERIFICATION_EMAIL_SEND.GetAPIResult();
            }
            return sendEmailResult;
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Reads the media row by Id and wraps the first row's Data in a data URI. When there is no row
    /// or the read fails, the string keeps its prefix with an empty payload.
    /// </summary>
    private async Task<string?> FetchBrandingLogo(Guid mediaId)
    {
        List<DatabaseQuerySearchItem> foreignKeys = new()
        {
            new DatabaseQuerySearchItem
            {
                Name = "Id",
                Condition = AttributeCondition.Equal,
                Value = mediaId,
                CaseSensitive = false
            }
        };
        var logoResult = await GetRecordsActionResult("OBROVIK_PROVIDER_MEDIA_MEDIA", foreignKeys);
        var logoData = logoResult.Data as List<Dictionary<string, object>>;
        return $"data:image/;base64,{logoData?.FirstOrDefault()?["Data"]}";
    }

    /// <summary>
    /// A blank username is rejected before any read. Otherwise every user is loaded and compared in
    /// lowercase, so "Admin" collides with a stored "admin". Data that is not a user list, or a
    /// record without a string Username, throws and ends in GENERIC.
    /// </summary>
    public async Task<APIResult> IsUsernameAvailable(string username)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USERNAME_NOT_PROVIDED.GetAPIResult("");
            }
            var usernameLower = username.ToLower();

            var records = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS");
            List<Dictionary<string, object>> userRecords = (List<Dictionary<string, object>>)records.Data;
            if (userRecords.Select(x => x).ToList().Any(x => ((string)x["Username"]).ToLower() == usernameLower))
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USERNAME_NOT_AVAILABLE.GetAPIResult("");
            }
            else
            {
                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).USERNAME_AVAILABLE.GetAPIResult();
            }
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Uses the same whole-collection, lowercase comparison as the username check, applied to the
    /// Email field. Blank input is rejected before the read.
    /// </summary>
    public async Task<APIResult> IsEmailAvailable(string email)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).EMAIL_NOT_PROVIDED.GetAPIResult("");
            }
            var emailLower = email.ToLower();

            var records = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS");
            List<Dictionary<string, object>> userRecords = (List<Dictionary<string, object>>)records.Data;
            if (userRecords.Select(x => x).ToList().Any(x => ((string)x["Email"]).ToLower() == emailLower))
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).EMAIL_NOT_AVAILABLE.GetAPIResult("");
            }
            else
            {
                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).EMAIL_AVAILABLE.GetAPIResult();
            }
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }
}
