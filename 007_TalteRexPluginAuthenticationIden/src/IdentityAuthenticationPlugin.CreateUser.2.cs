/*
 * Registers a new local account and keeps track of the devices a user signs in from. Create checks
 * the payload in a fixed order: user limit, presence, username format and length, password length
 * and strength, email, availability, and the optional email-parameter check. It then hashes the
 * password through the hash provider action and inserts the user, one role row per role id, an
 * empty profile and a local identity row. IsNewDeviceForUserAsync keys known devices by user and
 * the User-Agent fingerprint, refreshing a match or inserting a new row. Both methods return
 * exceptions as results instead of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace TalteRex.Plugin.Authentication.Identity;
public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Returns true after inserting a row for an unseen fingerprint, and false after refreshing a
    /// matching row. Because a missing User-Agent fingerprints as "unknown", all header-less
    /// requests for one user share a single device row.
    /// </summary>
    private async Task<bool> IsNewDeviceForUserAsync(HttpContext httpContext, Guid userId)
    {
        try
        {
            var fingerprint = IdentityAuthenticationPlugin.ComputeDeviceFingerprint(httpContext);
            var existing = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES",
                new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = userId },
                    new DatabaseQuerySearchItem { Name = "DeviceFingerprint", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = fingerprint }
                });

            // A Data payload of any other shape counts as no match and falls through to the
            // insert.
            if (existing.Success && existing.Data is List<Dictionary<string, object?>> rows && rows.Count > 0)
            {
                // The update uses the same two conditions as the lookup, so it touches only the
                // matched device rows.
                await UpdateRecordsByConditionsAsync(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES",
                    new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = userId },
                        new DatabaseQuerySearchItem { Name = "DeviceFingerprint", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = fingerprint }
                    },
                    new Dictionary<string, object?> { { "LastSeenOn", DateTime.UtcNow } });
                return false;
            }

            await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES",
                new Dictionary<string, object?>
                {
                    { "User", userId },
                    { "DeviceFingerprint", fingerprint },
                    { "LastSeenOn", DateTime.UtcNow }
                }, userId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "New-device check failed for user {UserId}", userId);
            // A failed check reports false, so an error is treated like a known device.
            return false;
        }
    }

    private async Task<APIResult> Create(object? obj)
    {
        try
        {
            // The limit is checked before the payload is read, so once the limit is reached every
            // request gets IDENTITY_MAX_USERS_REACHED regardless of its content.
            if (await IsUserLimitReached())
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).IDENTITY_MAX_USERS_REACHED.GetAPIResult("Maximum users allowed by your plan have been reached.");

            var data = obj.DeserializeSingleValue<CreateUserModel>();
            IdentityAuthenticationPluginUser? user = data?.User;
            // userKey is never assigned, so the user and role inserts below receive null as their
            // key argument.
            Guid? userKey = null;
            if (user == null)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).CREDENTIALS_NOT_VALID.GetAPIResult();
            }
            if (!Validations.IsValidUsername(user.Username))
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USERNAME_INVALID.GetAPIResult(nameof(user.Username));
            }
            // A username must have at least four characters; "abc" yields USERNAME_TOO_SHORT.
            if (user.Username == null || user.Username.Length < 4)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USERNAME_TOO_SHORT.GetAPIResult(nameof(user.Username));
            }
            // The zero-length test is already covered by the length-below-8 test; a
            // seven-character password yields PASSWORD_TOO_SHORT.
            if (user.Password == null || user.Password.Length == 0 || user.Password.Length < 8)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_TOO_SHORT.GetAPIResult(nameof(user.Password));
            }
            // The lookaheads require at least one lowercase letter, one uppercase letter, one
            // digit, and one non-word character or underscore, across eight or more characters:
            // "Passw0rd!" passes, while "Password1" fails for lack of a symbol and gets
            // PASSWORD_TOO_WEAK.
            string regex = "^(?=.*[a-z])(?=.*[A-Z])(?=.*\\d)(?=.*[\\W_])[A-Za-z\\d\\W_]{8,}$";
            if (!Regex.IsMatch(user.Password, regex))
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_TOO_WEAK.GetAPIResult(nameof(user.Password));
            }
            // The null test comes first, so IsValidEmail only ever receives a string of six or
            // more characters.
            if (user.Email == null || user.Email.Length < 6 || !Validations.IsValidEmail(user.Email))
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_NOT_VALID.GetAPIResult(nameof(user.Email));
            }
            // An unsuccessful availability result means the name is taken; the email is checked
            // the same way next.
            if (!(await IsUsernameAvailable(user.Username)).Success)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USERNAME_ALREADY_IN_USE.GetAPIResult(nameof(user.Username));
            }
            if (!(await IsEmailAvailable(user.Email)).Success)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_ALREADY_IN_USE.GetAPIResult(nameof(user.Email));
            }
            // The check runs only when the config flag is on, and the flag defaults to false. The
            // email provider then validates a request addressed to the new email alone, and a
            // failed check rejects the account with IDENTITY_NOT_APPROVED.
            if (GetAuthBoolConfig("OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION", false))
            {
                TalteRexComponentActionRequest emailRequest = new()
                {
                    Action = EmailProviderActionsExtension.Email(ProviderActionsExtension.Provider(Actions.Get())).AreParametersValid,
                    Data = new AreParametersValidModel()
                    {
                        EmailRequest = new EmailRequest()
                        {
                            Receivers = [user.Email]
                        }
                    }
                };

                APIResult? emailResult = await _componentContext.Actions.RunAction(emailRequest);
                if (!emailResult.Success)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).IDENTITY_NOT_APPROVED.GetAPIResult(nameof(user.Email));
                }
            }

            TalteRexComponentActionRequest request = new()
            {
                Action = HashProviderActionsExtension.Hash(ProviderActionsExtension.Provider(Actions.Get())).Hash,
                Data = new HashRequestModel
                {
                    Text = user.Password
                }
            };

            string hashedPassword = "";
            // A null or failed hash result stops creation with FAILED_TO_CREATE_USER, carrying the
            // provider's message.
            APIResult? hashResult = await _componentContext.Actions.RunAction(request);
            if (hashResult == null || !hashResult.Success)
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_CREATE_USER.GetAPIResult(hashResult?.Message);
            }
            // The hash is kept as text, and becomes an empty string when Data is null.
            hashedPassword = hashResult.Data?.ToString() ?? "";

            // Only the hash is stored, and EmailVerified is taken from the payload as sent.
            Dictionary<string, object?> record = new Dictionary<string, object?>
            {
                { "Username", user.Username },
                { "Fullname", user.Fullname },
                { "Email", user.Email },
                { "Password", hashedPassword },
                { "Address", user.Address },
                { "EmailVerified", user.EmailVerified }
            };

            APIResult insertUserResult = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", record, userKey);
            if (insertUserResult.Success)
            {
                // The insert's Data is parsed as the new user's Guid, which then keys the role,
                // profile and identity rows.
                Guid user_key = Guid.Parse(insertUserResult.Data!.ToString()!);

                // Roles are inserted one at a time, and the first failure returns
                // FAILED_TO_ASSIGN_ROLES. The user row and any role rows already inserted stay in
                // place.
                foreach (var roleId in user.RoleIds)
                {
                    Dictionary<string, object?> userRolesRecord = new Dictionary<string, object?>
                    {
                        { "User", user_key },
                        { "Role", roleId }
                    };
                    APIResult insertRoleResult = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", userRolesRecord, userKey);
                    if (!insertRoleResult.Success)
                    {
                        return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_ASSIGN_ROLES.GetAPIResult(insertRoleResult.Message);
                    }
                }
                // The profile starts with ThemeData set to "{}". The profile insert's result does
                // not affect the returned outcome.
                string profileData = JsonConvert.SerializeObject(new Dictionary<string, object>());

                Dictionary<string, object?> profileRecord = new Dictionary<string, object?>
                {
                    { "User", user_key },
                    { "ThemeData", profileData }
                };
                await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES", profileRecord, user_key);
                // The local identity row is created only when a non-empty hash was obtained.
                if (!string.IsNullOrEmpty(hashedPassword))
                {
                    await EnsureLocalIdentityAsync(user_key);
                }
                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).USER_CREATED.GetAPIResult();
            }
            else
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_CREATE_USER.GetAPIResult(insertUserResult.Message);
            }
        }
        catch (TalteRexException hex)
        {
            // A TalteRexException keeps its own result, while any other exception is logged and
            // returned as a generic error carrying its message.
            return hex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }
}
