/*
 * Handles password and multi-factor steps for a caller found through the request principal, or
 * through a valid V2 refresh cookie when the principal carries no user id. ChangePassword,
 * SetPassword, ChangeUserPassword and SetupMfa reach user, MFA and recovery-code rows through
 * GetRecordsActionResult, InsertRecordActionResult and DeleteAllRowsForUserAsync, and hashing runs
 * as hash-provider actions through _componentContext.Actions. CompleteLoginOrChallengeForMfaAsync
 * either finishes a login through GetUserInfo or stores a short-lived challenge token record and
 * returns a challenge JWT. That choice depends on the Enabled column of the user's first MFA row,
 * which SetupMfa writes as false. Each public method returns an APIResult, turning a
 * TalteRexException into its own result and logging any other exception as a generic error.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Abstractions.Providers.Branding;
using TalteRex.Abstractions.Security;
using TalteRex.Abstractions.Email;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Profile = System.Collections.Generic.Dictionary<string, string>;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Change the calling user's password.
        /// </summary>
        /// <param name="request">ChangePasswordModel payload.</param>
        /// <returns>APIResult indicating success or failure.</returns>
        public async Task<APIResult> ChangePassword(TalteRex.Abstractions.Providers.Authentication.ChangePasswordModel request)
        {
            try
            {
                // The request is checked in a fixed order: null, old password, length,
                // confirmation and then strength. The first failing check decides the error.
                if (request == null)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).DATA_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
                }
                if (request.OldPassword == null || request.OldPassword.Length == 0)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).INVALID_PASSWORD.GetAPIResult(nameof(request.OldPassword));
                }
                // The minimum is eight characters. For example, a seven-character password stops
                // here, and an eight-character one goes on to the confirmation and strength
                // checks.
                if (request.Password == null || request.Password.Length < 8)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_TOO_SHORT.GetAPIResult(nameof(request.Password));
                }
                if (request.Password != request.ConfirmPassword)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_NOT_MATCHED.GetAPIResult(nameof(request.Password));
                }
                // A non-null result is a finished error APIResult and is returned as is, while
                // null means the password passed.
                var passwordStrengthCheck = ValidateNewPasswordStrength(request.Password);
                if (passwordStrengthCheck != null)
                {
                    return passwordStrengthCheck;
                }
                HttpContext? httpContext = _contextAccessor.HttpContext;
                if (httpContext == null)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
                }
                Guid userId = (Guid)GetUserId(httpContext.User).Data;
                // This repeats the cookie fallback in ResolveCurrentUserId, with one difference: a
                // cookie that is present but fails either JWT check ends the request with
                // SESSION_EXPIRED right away.
                if (userId == Guid.Empty)
                {
                    // Browser V2 clients hold an expiring access JWT and use the HttpOnly
                    // refresh cookie to refresh it; a valid refresh cookie must work here too.
                    httpContext.Request.Cookies.TryGetValue(TalteRexCookie.OBROVIK_V2_REFRESH_TOKEN.ToString(), out string? v2RefreshCookie);
                    if (!string.IsNullOrWhiteSpace(v2RefreshCookie))
                    {
                        if (!Helpers.JWT.IsJWTValid(v2RefreshCookie, _componentContext) ||
                            !Helpers.JWT.IsRefreshCookieValid(v2RefreshCookie, _componentContext))
                        {
                            return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
                        }
                        userId = Helpers.JWT.GetUserId(v2RefreshCookie);
                    }
                }
                // This is reached when the principal has no id and there is no cookie, or when the
                // cookie yields an empty id.
                if (userId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
                }
                List<DatabaseQuerySearchItem> usersSearchItems = new List<DatabaseQuerySearchItem>() {
                    new DatabaseQuerySearchItem() { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId }
                };
                APIResult userLookup = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", usersSearchItems);
                // Unlike SetPassword, a failed lookup is passed through unchanged and is not
                // mapped to USER_NOT_FOUND.
                if (!userLookup.Success)
                {
                    return userLookup;
                }
                List<Dictionary<string, object>>? users = userLookup.Data as List<Dictionary<string, object>>;
                if ((users?.Count ?? 0) == 0)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
                }
                // The indexer needs a Password key on the row. A row without one throws, and the
                // general catch turns that into GENERIC. A null or empty value becomes the empty
                // string checked next.
                string? storedPasswordHash = users![0]["Password"]?.ToString() ?? "";
                if (storedPasswordHash.Length == 0)
                {
                    // Without a stored hash the old password cannot be verified;
                    // treat the account as not matching.
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).INVALID_PASSWORD.GetAPIResult(nameof(request.OldPassword));
                }
                // The old password is checked against the stored hash first, so the same-password
                // check and the write below only run for a caller who proved the current password.
                TalteRexComponentActionRequest oldPasswordCheckRequest = new()
                {
                    Action = HashProviderActionsExtension.Hash(ProviderActionsExtension.Provider(Actions.Get())).Validate,
                    Data = new HashValidateRequestModel
                    {
                        Text = request.OldPassword,
                        Hash = storedPasswordHash
                    }
                };
                APIResult oldPasswordCheckResult = await _componentContext.Actions.RunAction(oldPasswordCheckRequest);
                // A successful Validate action is read as a match, so any failure, including a
                // provider error, is reported as a wrong old password.
                if (!oldPasswordCheckResult.Success)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).INVALID_PASSWORD.GetAPIResult(nameof(request.OldPassword));
                }
                TalteRexComponentActionRequest samePasswordCheckRequest = new()
                {
                    Action = HashProviderActionsExtension.Hash(ProviderActionsExtension.Provider(Actions.Get())).Validate,
                    Data = new HashValidateRequestModel
                    {
                        Text = request.Password,
                        Hash = storedPasswordHash
                    }
                };
                APIResult samePasswordCheckResult = await _componentContext.Actions.RunAction(samePasswordCheckRequest);
                // The same Validate check with the new password succeeds only when it matches the
                // current hash. That is why success here means rejection.
                if (samePasswordCheckResult.Success)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).NEW_PASSWORD_MUST_BE_DIFFERENT.GetAPIResult(nameof(request.Password));
                }
                APIResult changeResult = await SetUserPasswordAsync(userId, request.Password);
                // The PASSWORD_CHANGE event is recorded only after the write succeeds. The email
                // comes from the row read earlier, or is empty when the key is missing.
                if (changeResult.Success)
                {
                    string userEmail = users[0].TryGetValue("Email", out object? emailObj) ? emailObj?.ToString() ?? "" : "";
                    await RecordAuthEventAsync("PASSWORD_CHANGE", true, userId, userEmail, httpContext, null);
                }
                return changeResult;
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Starts initial password setup for the calling user's account. The account
        /// is identified by the current session and its user record is re-read.
        /// When no password is stored yet, the ordinary forgot-password flow is run
        /// for the account's email; when a password is already set, PASSWORD_ALREADY_SET
        /// is returned; a failed lookup returns USER_NOT_FOUND.
        /// </summary>
        /// <param name="obj">Not used; retained for signature stability with the provider contract.</param>
        /// <returns>APIResult as described above.</returns>
        public async Task<APIResult> SetPassword(object obj)
        {
            try
            {
                HttpContext? httpContext = _contextAccessor.HttpContext;
                // Guid.Empty covers a missing HttpContext, a principal with no id and a missing or
                // rejected refresh cookie, and all of them are answered with SESSION_EXPIRED.
                Guid callingUserId = ResolveCurrentUserId(httpContext);
                if (callingUserId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
                }
                List<DatabaseQuerySearchItem> usersSearchItems = new List<DatabaseQuerySearchItem>()
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Id",
                        Condition = AttributeCondition.Equal,
                        Value = callingUserId
                    }
                };
                APIResult userLookupResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", usersSearchItems);
                // Here a failed lookup becomes USER_NOT_FOUND and the provider's own error is
                // dropped.
                if (!userLookupResult.Success)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
                }
                List<Dictionary<string, object>>? users = userLookupResult.Data as List<Dictionary<string, object>>;
                if (users == null || users.Count == 0)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
                }
                // TryGetValue makes a missing Password key count as no password, and so does a
                // null or empty value. Only a non-empty value blocks setup.
                string storedPassword = users[0].TryGetValue("Password", out object? pwd) ? pwd?.ToString() ?? "" : "";
                if (!string.IsNullOrEmpty(storedPassword))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).PASSWORD_ALREADY_SET.GetAPIResult();
                }
                // A missing or null Email gives an empty string, which is still passed to
                // ForgotPassword.
                string email = users[0].TryGetValue("Email", out object? emailObj) ? emailObj?.ToString() ?? "" : "";
                return await ForgotPassword(email);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Direct password replacement: sets a target user's password. Caller
        /// authorization is not checked here; data validation (non-empty password
        /// and strength) happens here.
        /// </summary>
        /// <param name="obj">ChangeUserPasswordModel payload.</param>
        /// <returns>APIResult with a SuccessCode on success, or error details on failure.</returns>
        public async Task<APIResult> ChangeUserPassword(object obj)
        {
            try
            {
                // A payload that deserializes to null gets the same DATA_CANNOT_BE_NULL_OR_EMPTY
                // answer as an absent one.
                ChangeUserPasswordModel? request = ActionHelper.DeserializeSingleValue<ChangeUserPasswordModel>(obj);
                if (request == null)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).DATA_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
                }
                if (request.Id == Guid.Empty)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USER_ID_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult(nameof(request.Id));
                }
                // Empty and whitespace-only passwords are reported as PASSWORD_TOO_SHORT. There is
                // no eight-character check here as in ChangePassword, so length is left to the
                // strength check.
                if (string.IsNullOrWhiteSpace(request.Password))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_TOO_SHORT.GetAPIResult();
                }
                var passwordStrengthCheck = ValidateNewPasswordStrength(request.Password);
                if (passwordStrengthCheck != null)
                {
                    return passwordStrengthCheck;
                }
                // The target is named only by request.Id. No user lookup happens before the write,
                // so an unknown id is left to SetUserPasswordAsync.
                return await SetUserPasswordAsync(request.Id, request.Password);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Finalizes login for an authenticated user: returns the normal login
        /// response when MFA is not enabled for the user, or records an MFA
        /// challenge token and returns it when MFA is enabled.
        /// </summary>
        private async Task<APIResult> CompleteLoginOrChallengeForMfaAsync(Dictionary<string, object> userRecord, HttpContext httpContext)
        {
            // MFA is opt-in: only issue a challenge when this user has an actual,
            // enabled MFA record. Otherwise proceed to the normal login response.
            bool mfaEnabled = false;
            Guid userId;
            // An id that parses to an empty Guid is treated like a missing id.
            object? userIdObj;
            // A missing Id key, a null value or text that is not a Guid all make TryParse fail.
            // The login then completes without any MFA lookup.
            if (!Guid.TryParse(userRecord.TryGetValue("Id", out userIdObj) ? userIdObj?.ToString() : null, out userId) || userId == Guid.Empty)
            {
                // Without a resolvable user id there is no way to look up an MFA record,
                // so continue as a normal (non-MFA) login rather than challenging.
                return await GetUserInfo(userRecord, httpContext, true, true, null, null);
            }
            APIResult mfaLookup = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                new List<DatabaseQuerySearchItem>() {
                    new DatabaseQuerySearchItem { Name = UserRoleName, CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId }
                });
            // A failed MFA lookup leaves mfaEnabled false, so the user is logged in normally and
            // is not blocked.
            if (mfaLookup.Success)
            {
                List<Dictionary<string, object>>? mfaRows = mfaLookup.Data as List<Dictionary<string, object>>;
                if (mfaRows != null && mfaRows.Count > 0)
                {
                    object? enabledObj;
                    // Only the first row counts. A missing Enabled key gives "false".
                    // bool.TryParse ignores case, so "True" and "true" both enable MFA, while a
                    // null value or "1" fails to parse and counts as disabled.
                    mfaEnabled = bool.TryParse(mfaRows[0].TryGetValue("Enabled", out enabledObj) ? enabledObj?.ToString() : "false", out bool enabled) && enabled;
                }
            }
            if (!mfaEnabled)
            {
                // Both flags passed as true ask GetUserInfo to add auth tokens and cookies, as for
                // any completed login.
                return await GetUserInfo(userRecord, httpContext, true, true, null, null);
            }
            // The same sessionId goes into the stored token record and into the challenge JWT,
            // which ties the two together. The record expires five minutes after it is written, in
            // UTC.
            Guid sessionId = Guid.NewGuid();
            DateTime expiryDate = DateTime.UtcNow.AddMinutes(5);
            await InsertUserTokenRecord(userId, sessionId, expiryDate, TalteRexTokenTypesConstant.MfaChallengeToken, httpContext);
            string challengeToken = Helpers.JWT.GenerateMfaChallengeJWT(userId, sessionId, _componentContext);
            // The challenge path never calls GetUserInfo, so the caller gets only ChallengeToken
            // and this method appends no auth tokens or cookies.
            return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).MFA_CHALLENGE_REQUIRED.GetAPIResult(new Dictionary<string, object>
            {
                { "ChallengeToken", challengeToken }
            });
        }

        /// <summary>
        /// Resolves the current user's id from the HttpContext, falling back to the
        /// v2 refresh cookie after validation when no authenticated identity is
        /// present on the request.
        /// </summary>
        private Guid ResolveCurrentUserId(HttpContext? httpContext)
        {
            if (httpContext == null)
            {
                return Guid.Empty;
            }
            // The id from the principal wins. The refresh cookie is read only when that id is
            // Guid.Empty.
            Guid userId = (Guid)GetUserId(httpContext.User).Data;
            if (userId == Guid.Empty)
            {
                httpContext.Request.Cookies.TryGetValue(TalteRexCookie.OBROVIK_V2_REFRESH_TOKEN.ToString(), out string? v2RefreshCookie);
                // Both JWT checks must pass. A cookie that fails either check leaves the id as
                // Guid.Empty instead of raising an error.
                if (!string.IsNullOrWhiteSpace(v2RefreshCookie) &&
                    Helpers.JWT.IsJWTValid(v2RefreshCookie, _componentContext) &&
                    Helpers.JWT.IsRefreshCookieValid(v2RefreshCookie, _componentContext))
                {
                    userId = Helpers.JWT.GetUserId(v2RefreshCookie);
                }
            }
            return userId;
        }

        /// <summary>
        /// Begins MFA enrollment for the caller (using the same session resolution as
        /// <see cref="ChangePassword"/>). Generates a TOTP secret, encrypts it, persists
        /// a disabled <c>OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA</c> record plus one-time
        /// recovery codes, and returns the plain secret, an otpauth:// URI, and the codes.
        /// Rejected with MFA_ALREADY_ENABLED when the caller already has MFA enabled.
        /// </summary>
        /// <returns>APIResult with MFA_SETUP_STARTED and a setup payload, or MFA_ALREADY_ENABLED/SESSION_EXPIRED/encryption failure.</returns>
        public async Task<APIResult> SetupMfa()
        {
            bool alreadyEnabled = false;
            try
            {
                HttpContext? httpContext = _contextAccessor.HttpContext;
                Guid userId = ResolveCurrentUserId(httpContext);
                if (userId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
                }
                // The same first-row Enabled parsing as in CompleteLoginOrChallengeForMfaAsync is
                // used here. A row that exists but is still disabled does not block setup and is
                // replaced below.
                APIResult mfaSetupLookup = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                    new List<DatabaseQuerySearchItem>() {
                        new DatabaseQuerySearchItem { Name = UserRoleName, CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId }
                    });
                if (mfaSetupLookup.Success)
                {
                    List<Dictionary<string, object>>? mfaRows = mfaSetupLookup.Data as List<Dictionary<string, object>>;
                    if (mfaRows != null && mfaRows.Count > 0)
                    {
                        object? enabledObj;
                        alreadyEnabled = bool.TryParse(mfaRows[0].TryGetValue("Enabled", out enabledObj) ? enabledObj?.ToString() : "false", out bool enabled) && enabled;
                    }
                }
                if (alreadyEnabled)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_ALREADY_ENABLED.GetAPIResult();
                }
                byte[] secret = Totp.GenerateSecret();
                string secretBase32 = Totp.Base32Encode(secret);
                // Encryption runs before any delete. A null result therefore returns while the
                // user's existing MFA rows are still in place.
                string? encryptedSecret = await EncryptMfaSecretAsync(secretBase32);
                if (encryptedSecret == null)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_SECRET_ENCRYPTION_FAILED.GetAPIResult();
                }
                // Upsert-clean on retry: guarantee exactly one MFA row and one code set.
                await DeleteAllRowsForUserAsync("OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA", userId);
                await DeleteAllRowsForUserAsync("OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES", userId);
                // Enabled is written as false, so CompleteLoginOrChallengeForMfaAsync does not
                // challenge this user on the strength of this row alone.
                APIResult mfaInsertResult = await InsertRecordActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                    new Dictionary<string, object>() {
                        { UserRoleName, userId },
                        { "EncryptedSecret", encryptedSecret },
                        { "Enabled", false }
                    },
                    userId);
                if (!mfaInsertResult.Success)
                {
                    return mfaInsertResult;
                }
                // The codes are hashed one at a time, and only the hashes are stored. The plain
                // codes are returned once, in the payload below.
                List<string> recoveryCodes = RecoveryCodes.Generate();
                foreach (string code in recoveryCodes)
                {
                    string codeHash = await HashTextAsync(code);
                    APIResult codeInsertResult = await InsertRecordActionResult(
                        "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES",
                        new Dictionary<string, object>() {
                            { UserRoleName, userId },
                            { "CodeHash", codeHash },
                            { "Used", false }
                        },
                        userId);
                    // A failed code insert returns at once, leaving the new MFA row and any codes
                    // already inserted in storage.
                    if (!codeInsertResult.Success)
                    {
                        return codeInsertResult;
                    }
                }
                // Use the brand name from the branding provider as the authenticator
                // issuer when it is available; otherwise keep the fallback.
                string issuer = "Dorravel";
                TalteRexComponentActionRequest brandingRequest = new TalteRexComponentActionRequest
                {
                    Action = BrandingProviderActionsExtension.Branding(ProviderActionsExtension.Provider(Actions.Get())).GetBrandSettings
                };
                var brandingResult = await _componentContext.Actions.RunAction(brandingRequest);
                // The result's Success is not read. Data is used whenever it is a dictionary, and
                // a null result, another type or a blank or missing OBROVIK_BRANDING_NAME keeps
                // the fallback issuer.
                var brandSettings = brandingResult?.Data as System.Collections.Generic.Dictionary<string, object>;
                if (brandSettings != null && brandSettings.TryGetValue("OBROVIK_BRANDING_NAME", out var brandNameObj) && !string.IsNullOrWhiteSpace(brandNameObj?.ToString()))
                {
                    issuer = brandNameObj.ToString()!;
                }
                List<DatabaseQuerySearchItem> userLookupItems = new List<DatabaseQuerySearchItem>()
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Id",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = userId
                    }
                };
                // This lookup only supplies the account label. A failed lookup or a missing email
                // gives an empty label, and the otpauth URI is still built.
                APIResult userLookup = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", userLookupItems);
                List<Dictionary<string, object>>? users = userLookup.Success ? userLookup.Data as List<Dictionary<string, object>> : null;
                string accountLabel = users != null && users.Count > 0 && users[0].TryGetValue("Email", out object? emailObj) ? emailObj?.ToString() ?? "" : "";
                // Secret carries the Base32 text, while BuildOtpAuthUri gets the raw secret bytes
                // together with the issuer and the label.
                Dictionary<string, object> payload = new Dictionary<string, object>()
                {
                    { "Secret", secretBase32 },
                    { "OtpAuthUri", Totp.BuildOtpAuthUri(issuer, accountLabel, secret) },
                    { "RecoveryCodes", recoveryCodes }
                };
                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).MFA_SETUP_STARTED.GetAPIResult(payload);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }
    }
}
