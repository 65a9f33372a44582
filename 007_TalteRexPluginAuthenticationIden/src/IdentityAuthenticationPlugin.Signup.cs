/*
 * Registers a new account, optionally through an invitation, by running early-return checks and
 * then writing the account rows. SignupInvitationAsync runs right after the plan limit; its
 * organization properties let an invited user sign up even with signup disabled, and are passed to
 * AssignSignupOrganizationAsync once the user and profile rows exist. Validation, uniqueness,
 * email, default-role and breach checks each return a specific error, and the password is hashed
 * through the hash provider action. After inserting the user it ensures a user actor, creates the
 * profile, assigns the organization, links an identity and records a SIGNUP event, then signs in
 * by password for local signups or without one for external signups.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    public async Task<APIResult> Signup(SignupModel user)
    {
        try
        {
            // Null is rejected before anything else, so every later step can dereference user.
            if (user is null)
            {
                return ErrorCodes.Get().Authentication().CREDENTIALS_NOT_VALID.GetAPIResult();
            }

            bool isExternalAuth = user.IsExternalAuth;

            if (await IsUserLimitReached())
            {
                return ErrorCodes.Get().IdentityAuthentication().IDENTITY_MAX_USERS_REACHED.GetAPIResult("Maximum users allowed by your plan have been reached.");
            }

            (var invitedOrgProps, var invitationError) = await SignupInvitationAsync(user);
            // An invitation error ends signup at once; null props mean no invitation applies to
            // the disable check below.
            if (invitationError is not null) return invitationError;

            // The signup switch is read without an explicit default and is bypassed whenever an
            // invitation produced organization properties.
            if (invitedOrgProps is null && GetAuthBoolConfig("OBROVIK_PROVIDER_AUTHENTICATION_DISABLE_SIGNUP"))
            {
                return ErrorCodes.Get().Authentication().SIGNUP_DISABLED.GetAPIResult();
            }

            // Format is checked before length, so a failing name is reported as USERNAME_INVALID
            // even if it is also under four characters.
            if (!Validations.IsValidUsername(user.Username))
            {
                return ErrorCodes.Get().Authentication().USERNAME_INVALID.GetAPIResult("Username");
            }

            if (user.Username is null || user.Username.Length < 4)
            {
                return ErrorCodes.Get().Authentication().USERNAME_TOO_SHORT.GetAPIResult("Username");
            }


            if (!isExternalAuth)
            {
                // Whitespace-only or under eight characters fails as too short before the regex,
                // so PASSWORD_TOO_WEAK only means a composition failure.
                if (string.IsNullOrWhiteSpace(user.Password) || user.Password.Length < 8)
                {
                    return ErrorCodes.Get().Authentication().PASSWORD_TOO_SHORT.GetAPIResult("Password");
                }

                // Requires a lowercase letter, an uppercase letter, a digit and a non-word or
                // underscore character, with no other characters allowed: "Passw0rd!" passes,
                // "password1!" fails.
                const string PASSWORD_POLICY_REGEX = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_])[A-Za-z\d\W_]{8,}$";
                if (!Regex.IsMatch(user.Password, PASSWORD_POLICY_REGEX))
                {
                    return ErrorCodes.Get().Authentication().PASSWORD_TOO_WEAK.GetAPIResult("Password");
                }

            }

            if (user.Email is null || user.Email.Length < 6 || !Validations.IsValidEmail(user.Email))
            {
                return ErrorCodes.Get().Authentication().EMAIL_NOT_VALID.GetAPIResult("Email");
            }


            var databaseQuerySearchItems = new List<DatabaseQuerySearchItem> {
                new DatabaseQuerySearchItem { Name = "Username", Condition = AttributeCondition.Equal, Value = user.Username, CaseSensitive = false },
            };


            var userCheck = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", databaseQuerySearchItems);
            var users = userCheck.Data as List<Dictionary<string, object>>;

            // Null-conditionals make a null or non-list result count as no match; only the first
            // row's Username is inspected, compared case-insensitively.
            if (users?.Count > 0 && users?[0]?["Username"]?.ToString()?.Length > 0)
            {
                return ErrorCodes.Get().Authentication().USERNAME_ALREADY_IN_USE.GetAPIResult("Username");
            }

            databaseQuerySearchItems = new List<DatabaseQuerySearchItem> {
                new DatabaseQuerySearchItem { Name = "Email", Condition = AttributeCondition.Equal, Value = user.Email, CaseSensitive = false },
            };
            userCheck = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", databaseQuerySearchItems);
            users = userCheck.Data as List<Dictionary<string, object>>;
            // users[0] is reached only after Count > 0 has shown users is non-null.
            if (users?.Count > 0 && users[0]?["Email"]?.ToString()?.Length > 0)
            {
                return ErrorCodes.Get().Authentication().EMAIL_ALREADY_IN_USE.GetAPIResult("Email");
            }


            // When on, the email provider must accept the address and the account is stored with
            // EmailVerified false, so the signup hook is not fired.
            bool requiresEmailVerification = GetAuthBoolConfig("OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION");

            if (requiresEmailVerification)
            {
                var AreParametersValidRequest = new TalteRexComponentActionRequest
                {
                    Action = EmailProviderActionsExtension.Email(ProviderActionsExtension.Provider(Actions.Get()))
                                .AreParametersValid,
                    Data = new AreParametersValidModel
                    {
                        EmailRequest = new EmailRequest
                        {
                            Receivers = new List<string> { user.Email }
                        }
                    },
                };
                var AreParametersValidResponse = await _componentContext.Actions.RunAction(AreParametersValidRequest);
                if (!AreParametersValidResponse.Success)
                {
                    return ErrorCodes.Get().Authentication().IDENTITY_NOT_APPROVED.GetAPIResult("Email");
                }
            }

            // Entries are comma separated, trimmed and non-empty; only the count of distinct valid
            // GUIDs is used here, so "x, G, G" with G a valid GUID counts one and signup
            // continues, while zero stops it before any write.
            string[] signupRole = GetAuthStringConfig("OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

            if (signupRole.Select(x => Guid.TryParse(x, out Guid t) ? t : Guid.Empty).Where(x => x != Guid.Empty).Distinct().ToList().Count == 0)
            {
                return ErrorCodes.Get().Authentication().DEFAULT_ROLE_SIGNUP_NOT_CONFIGURED.GetAPIResult();
            }

            // The short-circuit keeps external signups, which may have no password, away from the
            // breach checker.
            bool isBreachedPassword = !isExternalAuth && await BreachedPasswordChecker.IsBreachedAsync(user.Password);

            if (isBreachedPassword)
            {
                return ErrorCodes.Get().Authentication().BREACHED_PASSWORD.GetAPIResult("Password");
            }

            // Built up front but only sent when the condition below holds.
            var encryptRequest = new TalteRexComponentActionRequest
            {
                Action = HashProviderActionsExtension.Hash(ProviderActionsExtension.Provider(Actions.Get()))
                        .Hash,
                Data = new HashRequestModel
                {
                    Text = user.Password
                }
            };

            // An external signup without a password keeps this raw null or empty value as the
            // stored Password.
            string dbPassword = user.Password;
            if (!isExternalAuth || !string.IsNullOrEmpty(user.Password))
            {
                var sb = await _componentContext.Actions.RunAction(encryptRequest);
                if (sb.Success)
                {
                    // A successful hash call with null Data stores an empty string as the
                    // password.
                    dbPassword = sb.Data?.ToString() ?? "";
                }
                else
                {
                    return ErrorCodes.Get().Authentication().SIGNUP_ERROR.GetAPIResult();
                }
            }

            var userData = new Dictionary<string, object> {
                { "Username", user.Username.ToLower() },
                { "Password", dbPassword },
                { "Email", user.Email ?? "" },
                { "Fullname", user.Fullname ?? "" },
                { "CreatedOn", DateTime.UtcNow },
                { "Id", Guid.NewGuid() },
                { "EmailVerified", isExternalAuth || !requiresEmailVerification }
            };

            var signupResponse = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", userData);
            // The insert must return a boxed Guid; any other Data type gives null and ends as
            // SIGNUP_ERROR.
            Guid? userId = signupResponse.Data as Guid?;

            if (userId is null || !userId.HasValue)
            {
                return ErrorCodes.Get().Authentication().SIGNUP_ERROR.GetAPIResult();
            }

            // Runs once the user row exists and before the profile row is inserted.
            await RunUserActorActionAsync("OBROVIK_CORE_ENSURE_USER_ACTOR", userId.Value);

            // Serializing an empty dictionary gives "{}", the initial theme data.
            string settingsJson = JsonConvert.SerializeObject(new Dictionary<string, object>());

            var userProfile = new Dictionary<string, object>
            {
                { UserRoleName, userId.GetValueOrDefault() },
                { "ThemeData", settingsJson },
            };

            APIResult profileResponse = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES", userProfile, userId);
            if (!profileResponse.Success)
            {
                return ErrorCodes.Get().Authentication().SIGNUP_ERROR.GetAPIResult();
            }

            // Runs after the profile exists; invitedOrgProps is null for an uninvited signup.
            await AssignSignupOrganizationAsync(userId.Value, user, invitedOrgProps);
            if (isExternalAuth || !requiresEmailVerification)
                await DispatchUserSignupHookAsync(userId.Value);

            // Linking needs both provider and subject; an external signup missing either gets a
            // local identity instead.
            if (isExternalAuth && !string.IsNullOrWhiteSpace(user.ExternalProvider) &&
                !string.IsNullOrWhiteSpace(user.ExternalSubject))
            {
                await EnsureIdentityRowAsync(userId.Value, user.ExternalProvider, user.ExternalSubject);
            }
            else
            {
                await EnsureLocalIdentityAsync(userId.Value);
            }

            // Logs the email when present, else the username; validation already rejected a null
            // Email.
            await RecordAuthEventAsync("SIGNUP", success: true, userId: userId,
                identifier: user.Email ?? user.Username, httpContext: _contextAccessor.HttpContext);

            // An external sign-up has no password: it ends signed in the way LoginSSO ends.
            return isExternalAuth
                ? await CompleteLoginOrChallengeForMfaAsync(userData, _contextAccessor.HttpContext)
                : await Login(user.Username, user.Email ?? "", user.Password);

        }
        catch (TalteRexException hwex)
        {
            // A TalteRexException already carries its own API error and is returned as is.
            return hwex.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any other exception is logged and its message returned inside a GENERIC error.
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }
}
