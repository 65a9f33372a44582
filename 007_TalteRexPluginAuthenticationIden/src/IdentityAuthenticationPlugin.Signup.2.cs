/*
 * Registers a new account through a chain of early-return checks, each giving its own error
 * result: plan user limit, signup switch, username, password policy for local signups, email
 * format, case-insensitive uniqueness of username and email, and an optional email-provider check.
 * It then parses the default-role setting into role ids, screens local passwords against a breach
 * list and hashes the password through the hash provider action. The user row is written first
 * because its returned id keys every role link and the profile row that follow. It then fires the
 * signup hook for accounts active at once, links an external or local identity, records a SIGNUP
 * event and returns the result of Login.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

using TalteRex.Plugin.Authentication.Identity.Extensions;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using System.Collections.Generic;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Hash;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using TalteRex.Abstractions.Core.Models;
using TalteRex.Abstractions.Providers.Database;
using System.Text.Json;
using TalteRex.Abstractions.Providers.Authentication;


using System.Collections.Concurrent;
using TalteRex.Plugin.Authentication.Identity.Helpers;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin
{
    public async Task<APIResult> Signup(SignupModel user)
    {
        try
        {
            // Read with a null-conditional because the null check on user comes later, after the
            // limit and switch checks; a null model gives false here and is then rejected as
            // invalid credentials.
            bool isExternalSignup = user?.IsExternalAuth == true;

            // Enforce plan user limits
            if (await IsUserLimitReached())
            {
                return ErrorCodes.Get().IdentityAuthentication().IDENTITY_MAX_USERS_REACHED.GetAPIResult(
                    "Maximum users allowed by your plan have been reached.");
            }

            // The second argument is the default for a missing setting, so signup stays open
            // unless the setting is true.
            if (GetAuthBoolConfig("OBROVIK_PROVIDER_AUTHENTICATION_DISABLE_SIGNUP", false))
            {
                return ErrorCodes.Get().Authentication().SIGNUP_DISABLED.GetAPIResult();
            }

            if (user == null)
            {
                return ErrorCodes.Get().Authentication().CREDENTIALS_NOT_VALID.GetAPIResult();
            }

            // Format is checked before length, so a name that fails IsValidUsername is reported as
            // USERNAME_INVALID even if it is also shorter than four characters.
            if (!Validations.IsValidUsername(user.Username))
            {
                return ErrorCodes.Get().Authentication().USERNAME_INVALID.GetAPIResult("Username");
            }

            // At least four characters are needed: "abc" is rejected, "abcd" passes.
            if (user.Username == null || user.Username.Length < 4)
            {
                return ErrorCodes.Get().Authentication().USERNAME_TOO_SHORT.GetAPIResult("Username");
            }

            // Password rules apply only to local signups
            if (!isExternalSignup)
            {
                // Whitespace-only or under eight characters is rejected as too short before the
                // regex runs, so PASSWORD_TOO_WEAK reports only a composition failure.
                if (string.IsNullOrWhiteSpace(user.Password) || user.Password.Length < 8)
                {
                    return ErrorCodes.Get().Authentication().PASSWORD_TOO_SHORT.GetAPIResult("Password");
                }
                // The lookaheads demand at least one lowercase letter, one uppercase letter, one
                // digit and one non-word or underscore character, and the whole string may hold
                // only those classes: "Abcdef1!" passes, "abcdef1!" fails for lack of an uppercase
                // letter.
                string pattern = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_])[A-Za-z\d\W_]{8,}$";
                if (!Regex.IsMatch(user.Password, pattern))
                {
                    return ErrorCodes.Get().Authentication().PASSWORD_TOO_WEAK.GetAPIResult("Password");
                }
            }

            if (user.Email == null || user.Email.Length < 6 || !Validations.IsValidEmail(user.Email))
            {
                return ErrorCodes.Get().Authentication().EMAIL_NOT_VALID.GetAPIResult("Email");
            }
            // Case-insensitive equality, so "Alice" collides with a stored "alice"; usernames are
            // stored lower-cased further down.
            APIResult result = await GetRecordsActionResult(
                tableName: "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                searchConditions: [
                    new DatabaseQuerySearchItem
                    {
                        Name = "Username",
                        Condition = AttributeCondition.Equals,
                        Value = user.Username,
                        CaseSensitive = false
                    }
                ]
            );
            List<Dictionary<string, object>>? existingUsers = result.Data as List<Dictionary<string, object>>;
            // A match needs a list result whose first row has a non-empty Username; null or
            // non-list Data counts as no match.
            if (existingUsers != null && existingUsers.Count > 0 && existingUsers[0]?["Username"]?.ToString()?.Length > 0)
            {
                return ErrorCodes.Get().Authentication().USERNAME_ALREADY_IN_USE.GetAPIResult("Username");
            }
            result = await GetRecordsActionResult(
                tableName: "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                searchConditions: [
                    new DatabaseQuerySearchItem
                        {
                            Name = "Email",
                            Condition = AttributeCondition.Equals,
                            Value = user.Email,
                            CaseSensitive = false
                        }
                ]
            );
            List<Dictionary<string, object>>? existingUsersByEmail = result.Data as List<Dictionary<string, object>>;
            // Same rule as the username check, applied to the Email column.
            if (existingUsersByEmail != null && existingUsersByEmail.Count > 0 && existingUsersByEmail[0]?["Email"]?.ToString()?.Length > 0)
            {
                return ErrorCodes.Get().Authentication().EMAIL_ALREADY_IN_USE.GetAPIResult("Email");
            }
            // Off by default; when on, the address must pass the email provider check and the
            // account is created unverified.
            bool emailVerificationRequired = GetAuthBoolConfig("OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION", false);

            if (emailVerificationRequired)
            {
                TalteRexComponentActionRequest emailActionRequest = new TalteRexComponentActionRequest()
                {
                    Action = Abstractions.Core.Actions.Get().Provider().Email().AreParametersValid,
                    Data = new AreParametersValidModel
                    {
                        EmailRequest = new()
                        {
                            Receivers = [user.Email]
                        }
                    }
                };
                // Runs the email provider's AreParametersValid action on the single receiver; any
                // failure is reported as IDENTITY_NOT_APPROVED on Email.
                APIResult emailResponse = await _componentContext.Actions.RunAction(emailActionRequest);
                if (!emailResponse.Success)
                {
                    return ErrorCodes.Get().Authentication().IDENTITY_NOT_APPROVED.GetAPIResult("Email");
                }
            }

            string defaultRolesConfig = GetAuthStringConfig("OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP", "");
            // Entries are comma separated and trimmed; non-GUID entries become Guid.Empty and are
            // dropped, and repeats collapse, so "x, G, G" with G a valid GUID yields one role. An
            // empty or all-invalid setting stops signup before any row is written.
            string[] rawItems = defaultRolesConfig.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            List<Guid> rolesToAssign = rawItems
                .Select(item => Guid.TryParse(item, out Guid roleId) ? roleId : Guid.Empty)
                .Where(roleId => roleId != Guid.Empty)
                .Distinct()
                .ToList();

            if (rolesToAssign.Count == 0)
            {
                return ErrorCodes.Get().Authentication().DEFAULT_ROLE_SIGNUP_NOT_CONFIGURED.GetAPIResult();
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Abstractions.Core.Actions.Get().Provider().Database().GetUserClassification,
            };

            // Only local signups are screened; the && keeps an external signup without a password
            // from reaching the checker.
            if (!isExternalSignup && await BreachedPasswordChecker.IsBreachedAsync(user.Password))
            {
                return ErrorCodes.Get().Authentication().BREACHED_PASSWORD.GetAPIResult("Password");
            }
            // An external signup without a password keeps this raw null or empty value as the
            // stored Password; every other path replaces it with the hash.
            string passwordHash = user.Password;
            if (!isExternalSignup || !string.IsNullOrEmpty(user.Password))
            {
                // Replaces the action set when the request was created, so the request sent is
                // always the hash action.
                actionRequest.Action = Abstractions.Core.Actions.Get().Provider().Hash().Hash;
                actionRequest.Data = new Abstractions.Providers.Hash.HashRequestModel()
                {
                    Text = user.Password
                };
                APIResult response = await _componentContext.Actions.RunAction(actionRequest);
                // A failed call or an empty hash ends signup as SIGNUP_ERROR before any row is
                // written.
                string? hashedPassword = response.Success ? response.Data?.ToString() : null;
                if (string.IsNullOrEmpty(hashedPassword))
                {
                    return ErrorCodes.Get().Authentication().SIGNUP_ERROR.GetAPIResult();
                }
                passwordHash = hashedPassword;
            }
            // The Id generated here goes into the row, but every later step uses the id returned
            // by the insert.
            Dictionary<string, object> newUser = new()
            {
                { "Username", user.Username.ToLower() },
                { "Password", passwordHash },
                { "Email", user.Email ?? "" },
                { "Fullname", user.Fullname ?? "" },
                { "CreatedOn", DateTime.UtcNow },
                { "Id", Guid.NewGuid() },
                { "EmailVerified", isExternalSignup || !emailVerificationRequired } // External signups follow the provider's verified email.
            };
            APIResult response2 = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", newUser);
            // The insert must return a boxed Guid; any other Data type gives null and ends as
            // SIGNUP_ERROR.
            Guid? newUserId = response2.Data as Guid?;
            if (newUserId == null)
            {
                return ErrorCodes.Get().Authentication().SIGNUP_ERROR.GetAPIResult();
            }
            // One link row per distinct configured role; the first failed insert returns
            // SIGNUP_ERROR and skips the profile and every later step.
            foreach (Guid roleId in rolesToAssign)
            {
                Dictionary<string, object> newUserRole = new()
                {
                    { "User", newUserId.GetValueOrDefault() },
                    { "Role",  roleId  },
                };
                APIResult response3 = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", newUserRole, newUserId);
                if (!response3.Success)
                {
                    return ErrorCodes.Get().Authentication().SIGNUP_ERROR.GetAPIResult();
                }
            }
            // Serializing an empty dictionary gives "{}", the new user's initial theme data.
            string jsonData = JsonConvert.SerializeObject(new Dictionary<string, object>());
            Dictionary<string, object> userProfiles = new()
            {
                { "User", newUserId.GetValueOrDefault() },
                { "ThemeData", jsonData }
            };
            APIResult response4 = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES", userProfiles, newUserId);
            if (!response4.Success)
            {
                return ErrorCodes.Get().Authentication().SIGNUP_ERROR.GetAPIResult();
            }

            // Dispatch the signup hook only for accounts that are active immediately.
            if (isExternalSignup || !emailVerificationRequired)
            {
                await DispatchUserSignupHookAsync(newUserId!.Value);
            }
            // Linking needs both provider and subject; an external signup missing either gets a
            // local identity instead.
            if (isExternalSignup && !string.IsNullOrWhiteSpace(user.ExternalProvider) && !string.IsNullOrWhiteSpace(user.ExternalSubject))
            {
                // Link the external identity to the new user
                await EnsureIdentityAsync(
                    userId: newUserId!.Value,
                    provider: user.ExternalProvider!,
                    subject: user.ExternalSubject!
                );
            }
            else
            {
                await EnsureLocalIdentityAsync(newUserId!.Value);
            }

            // Logs the email when present, else the username; Email cannot be null here because
            // validation rejected it.
            await RecordAuthEventAsync(
                eventType: "SIGNUP",
                success: true,
                userId: newUserId,
                username: user.Email ?? user.Username,
                httpContext: this._contextAccessor.HttpContext);

            // Signs the new account in with the submitted plain-text password, not the hash, and
            // returns that login result as the signup result.
            return await Login(user.Username, user.Email ?? "", user.Password!);
        }
        catch (TalteRexException error)
        {
            // A TalteRexException already carries its own API error and is returned as is.
            return error.GetAPIResult();
        }
        catch (Exception error)
        {
            // Any other exception is logged and its message returned inside a GENERIC error.
            _logger.LogError(error, error.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(error.Message);
        }
    }
}
