/*
 * Handles TOTP multi-factor authentication for a user and the listing of a user's linked identity
 * providers. Most actions resolve the user from the current HTTP context; VerifyMfaLogin instead
 * takes the user from a challenge JWT that must also match a stored token row. Each action reads
 * the user's MFA row from the MFA collection and maps the outcome to an error or success code.
 * Setup confirmation needs a row that already holds an encrypted Base32 secret with Enabled not
 * true, and it sets Enabled only after a code validates. Login verification accepts a TOTP or
 * recovery code, then deletes the challenge and returns user info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin: TalteRexPluginBase, IAuthenticationProviderPlugin
{
    // ---------------------------------------------------------------
    // MFA (TOTP, RFC 6238) actions
    // ---------------------------------------------------------------

    public async Task<APIResult> ConfirmMfaSetup(object obj)
    {
        try
        {
            // The request may deserialize to null. The later `requestData?.Code ?? ""` then yields
            // an empty code, which fails TOTP validation instead of throwing.
            MfaConfirmSetupModel requestData = ActionHelper.DeserializeSingleValue<MfaConfirmSetupModel>(obj);
            HttpContext? httpContext = _contextAccessor.HttpContext;
            // Guid.Empty means no user could be resolved from the context. The method returns
            // SESSION_EXPIRED before any database access.
            Guid userId = ResolveCurrentUserId(httpContext);
            if (userId == Guid.Empty)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
            }

            // The same single User filter is reused for the later update, so the update targets
            // exactly the rows that were read here.
            List<DatabaseQuerySearchItem> userParams = new()
            {
                new DatabaseQuerySearchItem { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = userId }
            };
            APIResult mfaResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                userParams, null, null);
            // A failed query, non-list data and zero rows all count as having no pending setup.
            if (!mfaResult.Success ||
                mfaResult.Data is not List<Dictionary<string, object>> mfaRows || mfaRows.Count == 0)
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_SETUP_NOT_PENDING.GetAPIResult();
            }

            // Only the first MFA row is considered; any further rows for the user are ignored
            // here.
            Dictionary<string, object> row = mfaRows[0];
            // Enabled is parsed from its string form. A stored bool true becomes "True", parses to
            // true, and returns MFA_ALREADY_ENABLED. A missing, null or unparsable value counts as
            // not enabled.
            bool alreadyEnabled = row.TryGetValue("Enabled", out object? enabledObj) &&
                bool.TryParse(enabledObj?.ToString(), out bool isEnabled) && isEnabled;
            if (alreadyEnabled)
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_ALREADY_ENABLED.GetAPIResult();
            }

            // A missing or null EncryptedSecret becomes an empty string before decryption. A null
            // or empty decrypted result is then reported as MFA_SECRET_ENCRYPTION_FAILED.
            string encryptedSecret = row.TryGetValue("EncryptedSecret", out object? secretObj)
                ? secretObj?.ToString() ?? "" : "";
            string? secret = await DecryptMfaSecretAsync(encryptedSecret);
            if (string.IsNullOrEmpty(secret))
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_SECRET_ENCRYPTION_FAILED.GetAPIResult();
            }

            // The stored secret is Base32 text and is decoded to bytes before validation. Unlike
            // VerifyMfaLogin, the submitted code is not trimmed here.
            if (!Totp.ValidateCode(Totp.Base32Decode(secret), requestData?.Code ?? "", 1))
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_CODE_INVALID.GetAPIResult();
            }

            // This sets Enabled and a UTC ConfirmedOn on the user's MFA rows. Only after this does
            // the MFA_ENABLED audit event get recorded.
            await UpdateRecordsByConditionsAsync(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                userParams,
                new Dictionary<string, object?>
                {
                    { "Enabled", true },
                    { "ConfirmedOn", DateTime.UtcNow }
                });

            await RecordAuthEventAsync("MFA_ENABLED", true, userId, null, httpContext);
            return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).MFA_ENABLED.GetAPIResult(null);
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

    public async Task<APIResult> DisableMfa(object obj)
    {
        try
        {
            MfaDisableModel requestData = ActionHelper.DeserializeSingleValue<MfaDisableModel>(obj);
            HttpContext? httpContext = _contextAccessor.HttpContext;
            Guid userId = ResolveCurrentUserId(httpContext);
            if (userId == Guid.Empty)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
            }

            // Step-up verification runs before any MFA lookup. A wrong password or code is
            // therefore audited as STEP_UP_FAILED with the "disable_mfa" context, even for users
            // who have no MFA row.
            bool stepUpOk = await VerifyStepUpCredentialAsync(userId, requestData?.Password, requestData?.Code);
            if (!stepUpOk)
            {
                await RecordAuthEventAsync("STEP_UP_FAILED", false, userId, "disable_mfa", httpContext);
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).STEP_UP_VERIFICATION_FAILED.GetAPIResult();
            }

            List<DatabaseQuerySearchItem> userParams = new()
            {
                new DatabaseQuerySearchItem { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = userId }
            };
            APIResult mfaResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA", userParams, null, null);
            // Any existing row is enough here, whether or not Enabled is true, so a pending,
            // unconfirmed setup can also be removed.
            if (!mfaResult.Success ||
                mfaResult.Data is not List<Dictionary<string, object>> mfaRows || mfaRows.Count == 0)
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_NOT_ENABLED.GetAPIResult();
            }

            // The MFA row is removed first, then the recovery codes for the same user. The success
            // event is written only after both deletions.
            await DeleteAllRowsForUserAsync("OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA", userId);
            await DeleteAllRowsForUserAsync("OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES", userId);
            await RecordAuthEventAsync("MFA_DISABLED", true, userId, null, httpContext);

            return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).MFA_DISABLED.GetAPIResult(null);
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

    public async Task<APIResult> GetMfaStatus()
    {
        try
        {
            Guid userId = ResolveCurrentUserId(_contextAccessor.HttpContext);
            if (userId == Guid.Empty)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
            }

            List<DatabaseQuerySearchItem> userParams = new()
            {
                new DatabaseQuerySearchItem { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = userId }
            };
            APIResult mfaResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA", userParams, null, null);
            // Status is true only when the query succeeds, a row exists and Enabled parses to
            // true. A missing Enabled key falls back to "false", and any failure reports false
            // instead of an error.
            bool enabled = mfaResult.Success &&
                mfaResult.Data is List<Dictionary<string, object>> mfaRows && mfaRows.Count > 0 &&
                bool.TryParse(
                    (mfaRows[0].TryGetValue("Enabled", out object? e) ? e?.ToString() : "false"),
                    out bool isEnabled) && isEnabled;
            return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).MFA_STATUS_LOADED.GetAPIResult(
                new Dictionary<string, object> { { "Enabled", enabled } });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> VerifyMfaLogin(object obj)
    {
        try
        {
            MfaVerifyLoginModel requestData = ActionHelper.DeserializeSingleValue<MfaVerifyLoginModel>(obj);
            // A missing token becomes an empty string, which the whitespace check below rejects.
            string challengeJwt = requestData?.ChallengeToken ?? "";
            HttpContext? httpContext = _contextAccessor.HttpContext;

            // The checks short-circuit in order: non-empty, valid per JWT.IsJWTValid with the
            // component context, then a token type equal to the MfaChallenge name. Any other token
            // type, such as a normal session token, is rejected.
            if (string.IsNullOrWhiteSpace(challengeJwt) ||
                !JWT.IsJWTValid(challengeJwt, _componentContext) ||
                JWT.GetTokenType(challengeJwt) !=
                global::TalteRex.Abstractions.Providers.Authentication.JWTTokenTypes.MfaChallenge.ToString())
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_CHALLENGE_INVALID.GetAPIResult();
            }

            Guid userId = JWT.GetUserId(challengeJwt);
            Guid sid = JWT.GetSid(challengeJwt);
            // Both claims are required. The sid identifies the stored challenge row, and an empty
            // one could never match it.
            if (userId == Guid.Empty || sid == Guid.Empty)
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_CHALLENGE_INVALID.GetAPIResult();
            }

            // The challenge row must match the user, a Token equal to the sid, and the MFA
            // challenge token type. The same filter later deletes exactly this row after a
            // successful code.
            List<DatabaseQuerySearchItem> challengeParams = new()
            {
                new DatabaseQuerySearchItem { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = userId },
                new DatabaseQuerySearchItem { Name = "Token", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = sid },
                new DatabaseQuerySearchItem { Name = "TokenType", CaseSensitive = false, Condition = AttributeCondition.Equals,
                    Value = global::TalteRex.Abstractions.Providers.Authentication.TalteRexTokenTypesConstant.MfaChallengeToken }
            };
            APIResult challengeResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", challengeParams, null, null);
            // The stored row must exist as well as the signed JWT. Because a successful
            // verification deletes the row, a reused challenge JWT fails here.
            if (!challengeResult.Success ||
                challengeResult.Data is not List<Dictionary<string, object>> challengeRows || challengeRows.Count == 0)
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_CHALLENGE_INVALID.GetAPIResult();
            }

            // Code-guessing throttle, keyed on the challenge user so a rotating
            // source IP can't reset the counter.
            string clientIp = GetClientIp(httpContext);
            string mfaThrottleKey = $"mfa:{userId}";
            // The throttle is evaluated before the code is checked. A blocked key returns
            // immediately; otherwise any delay it asks for is awaited first.
            PasswordThrottle.Decision mfaGuard = PasswordThrottle.Evaluate(mfaThrottleKey, clientIp);
            if (mfaGuard.Blocked)
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_TOO_MANY_ATTEMPTS.GetAPIResult();
            }
            if (mfaGuard.Delay > TimeSpan.Zero)
            {
                await Task.Delay(mfaGuard.Delay);
            }

            List<DatabaseQuerySearchItem> userParams = new()
            {
                new DatabaseQuerySearchItem { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = userId }
            };
            APIResult mfaResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA", userParams, null, null);
            // This applies the same parsing as GetMfaStatus. A user whose MFA is not enabled gets
            // MFA_CHALLENGE_INVALID rather than a code error.
            bool enabled = mfaResult.Success &&
                mfaResult.Data is List<Dictionary<string, object>> mfaRows && mfaRows.Count > 0 &&
                bool.TryParse(
                    (mfaRows[0].TryGetValue("Enabled", out object? e) ? e?.ToString() : "false"),
                    out bool isEnabled) && isEnabled;
            if (!enabled)
            {
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_CHALLENGE_INVALID.GetAPIResult();
            }

            // The cast and null-forgiving index are backed by the check above, since enabled being
            // true implies a list with at least one row.
            string encryptedSecret = (mfaResult.Data as List<Dictionary<string, object>>)![0]
                .TryGetValue("EncryptedSecret", out object? secObj) ? secObj?.ToString() ?? "" : "";
            string? secret = await DecryptMfaSecretAsync(encryptedSecret);
            // The code is trimmed, so surrounding spaces from user input do not cause a TOTP
            // mismatch.
            string code = requestData?.Code?.Trim() ?? "";

            bool codeValid = false;
            // If decryption yields nothing, TOTP checking is skipped, but recovery codes are still
            // tried below.
            if (!string.IsNullOrEmpty(secret))
            {
                codeValid = Totp.ValidateCode(Totp.Base32Decode(secret), code, 1);
            }
            if (!codeValid)
            {
                // Recovery codes are tried only after TOTP fails, so a valid TOTP code never
                // touches the recovery code rows.
                codeValid = await TryConsumeRecoveryCodeAsync(userId, code);
            }

            if (!codeValid)
            {
                // Only failures that reach this point are counted against the per-user key.
                // Earlier rejections such as an invalid challenge are not counted.
                PasswordThrottle.RecordFailure(mfaThrottleKey, clientIp);
                await RecordAuthEventAsync("MFA_CODE_REJECTED", false, userId, null, httpContext);
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).MFA_CODE_INVALID.GetAPIResult();
            }
            // A valid code records success for the same key and IP that were evaluated above.
            PasswordThrottle.RecordSuccess(mfaThrottleKey, clientIp);

            // The challenge is deleted only after a valid code. A wrong code leaves the challenge
            // usable for further tries, within the throttle's limits.
            TalteRexComponentActionRequest deleteChallengeRequest = new()
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                    Parameters = challengeParams
                }
            };
            // The deletion result is not inspected; the flow continues to the account lookup
            // either way.
            await _componentContext.Actions.RunAction(deleteChallengeRequest);

            List<DatabaseQuerySearchItem> accountParams = new()
            {
                new DatabaseQuerySearchItem { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = userId }
            };
            APIResult accountResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS", accountParams, null, null);
            // The account is looked up by its Id after the challenge has been deleted. A missing
            // account therefore returns USER_NOT_FOUND with the challenge already consumed.
            if (!accountResult.Success ||
                accountResult.Data is not List<Dictionary<string, object>> accountRows || accountRows.Count == 0)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
            }

            // The LOGIN_SUCCESS event is recorded with the "mfa_verified" detail before user info
            // is built.
            await RecordAuthEventAsync("LOGIN_SUCCESS", true, userId, null, httpContext, "mfa_verified");
            APIResult mfaLoginResult = await GetUserInfo(accountRows[0], httpContext);
            // Only a successful login result attempts to cancel a pending account deletion, and
            // the result is annotated with whether that happened.
            if (mfaLoginResult.Success)
            {
                bool accountRestored = await TryCancelPendingAccountDeletionOnLogin(userId);
                return AnnotateAccountRestored(mfaLoginResult, accountRestored);
            }
            return mfaLoginResult;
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
    /// Lists the identity providers linked to the current user.
    /// </summary>
    public async Task<APIResult> GetConnectedIdentities()
    {
        try
        {
            Guid userId = ResolveCurrentUserId(_contextAccessor.HttpContext);
            if (userId == Guid.Empty)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
            }

            List<DatabaseQuerySearchItem> conditions = new()
            {
                new DatabaseQuerySearchItem
                {
                    Name = "User",
                    CaseSensitive = false,
                    Condition = AttributeCondition.Equals,
                    Value = userId
                }
            };

            APIResult identities = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES", conditions, null, null);
            // A failed or non-list lookup is treated as an empty list, so the bootstrap check
            // below still runs.
            List<Dictionary<string, object>> rows = identities.Success &&
                identities.Data is List<Dictionary<string, object>> found
                    ? found
                    : new List<Dictionary<string, object>>();

            // Bootstrap a local identity for accounts that have a password but
            // no local provider row yet, so the list reflects the credential
            // actually in use.
            if (!rows.Any(r => string.Equals(
                    r.TryGetValue("Provider", out object? p) ? p?.ToString() : null,
                    LocalIdentityProvider, StringComparison.OrdinalIgnoreCase)))
            {
                // The user record is read by Id to check whether a non-blank Password exists
                // before a local identity is created.
                List<DatabaseQuerySearchItem> userParams = new()
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Id",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equals,
                        Value = userId
                    }
                };
                APIResult userResult = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USERS", userParams, null, null);
                if (userResult.Success &&
                    userResult.Data is List<Dictionary<string, object>> users &&
                    users.Count > 0 &&
                    !string.IsNullOrWhiteSpace(users[0].TryGetValue("Password", out object? pw) ? pw?.ToString() : null))
                {
                    // After the local identity is ensured, the identities are read again. If that
                    // second read fails, the earlier rows are kept, so the list may still lack the
                    // local entry.
                    await EnsureLocalIdentityAsync(userId);

                    identities = await GetRecordsActionResult(
                        "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES", conditions, null, null);
                    if (identities.Success &&
                        identities.Data is List<Dictionary<string, object>> refreshed)
                    {
                        rows = refreshed;
                    }
                }
            }

            // Only Provider and CreatedOn are returned. A row without Provider yields "", and one
            // without CreatedOn yields DateTime.MinValue; a present but null CreatedOn value is
            // passed through unchanged.
            List<Dictionary<string, object>> result = rows
                .Select(r => new Dictionary<string, object>
                {
                    { "Provider", r.TryGetValue("Provider", out object? p) ? p?.ToString() ?? "" : "" },
                    { "CreatedOn", r.TryGetValue("CreatedOn", out object? c) ? c! : DateTime.MinValue }
                })
                .ToList();

            return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).IDENTITIES_FETCHED.GetAPIResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }
}
