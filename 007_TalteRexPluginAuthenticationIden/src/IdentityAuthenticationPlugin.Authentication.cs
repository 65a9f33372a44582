/*
 * Implements password changes, first-time password setup, admin-driven password changes, the MFA
 * step at the end of login and MFA enrolment for the signed-in user. The current user is resolved
 * from the request's claims first, then from the refresh-token cookie once both JWT checks on it
 * pass. User and MFA rows are read and written through GetRecordsActionResult and
 * InsertRecordActionResult, and password comparisons go through the hash provider's Validate
 * action. Failures come back as APIResult values rather than exceptions: a TalteRexException is
 * mapped to its own result, and any other exception is logged and wrapped as GENERIC.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Branding;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin
{
    /// <summary>
    /// Runs its checks in a fixed order and returns the first one that fails. For example,
    /// OldPassword "a" with Password "short" (5 characters) returns PASSWORD_TOO_SHORT before the
    /// confirmation or the old password is ever looked at.
    /// </summary>
    public async Task<APIResult> ChangePassword(ChangePasswordModel? request)
    {
        try
        {
            if (request == null)
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .DATA_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }

            // Only checks that the old password is present here; whether it is correct is checked
            // later against the stored hash.
            if (request.OldPassword is null || request.OldPassword.Length == 0)
            {
                return ErrorCodes
                    .Get()
                    .Authentication()
                    .INVALID_PASSWORD.GetAPIResult("OldPassword");
            }

            // A password of 7 characters is rejected here, while one of 8 goes on to the
            // confirmation check.
            if (request.Password is null || request.Password.Length < 8)
            {
                return ErrorCodes
                    .Get()
                    .Authentication()
                    .PASSWORD_TOO_SHORT.GetAPIResult("Password");
            }

            // This is an exact string comparison. A null ConfirmPassword always fails it, because
            // Password is known to be non-null by this point.
            if (request.Password != request.ConfirmPassword)
            {
                return ErrorCodes
                    .Get()
                    .Authentication()
                    .PASSWORD_NOT_MATCHED.GetAPIResult("Password");
            }

            // Because this runs after the length and match checks, the strength rules only ever
            // see passwords of at least 8 characters. A null result means the password is
            // acceptable.
            APIResult? strengthError = ValidateNewPasswordStrength(request.Password);
            if (strengthError is not null)
            {
                return strengthError;
            }
            HttpContext? context = _contextAccessor.HttpContext;

            if (context is null)
            {
                return ErrorCodes
                    .Get()
                    .Authentication()
                    .SESSION_EXPIRED.GetAPIResult();
            }

            // The result's Data is cast straight to Guid; Guid.Empty means the claims did not
            // identify a user.
            Guid userId = (Guid)GetUserId(context.User).Data!;

            if (userId == Guid.Empty)
            {
                string? cookie;
                // When the claims give no user, the refresh-token cookie is tried as a fallback.
                context.Request.Cookies.TryGetValue(
                    TalteRexCookie.RefreshToken.ToString(),
                    out cookie
                );
                if (!string.IsNullOrWhiteSpace(cookie))
                {
                    // Both cookie checks must pass before a user id is read from the cookie;
                    // failing either ends the request as SESSION_EXPIRED.
                    if (
                        !JWT.IsJWTValid(cookie, _componentContext)
                        || !JWT.IsRefreshCookieValid(cookie, _componentContext)
                    )
                    {
                        return ErrorCodes
                            .Get()
                            .Authentication()
                            .SESSION_EXPIRED.GetAPIResult();
                    }

                    userId = JWT.GetUserId(cookie);
                }
            }

            // This is reached when there is no claim and no usable cookie, or when the cookie
            // yields an empty id.
            if (userId == Guid.Empty)
            {
                return ErrorCodes
                    .Get()
                    .Authentication()
                    .SESSION_EXPIRED.GetAPIResult();
            }

            List<DatabaseQuerySearchItem> userSearch =
                new()
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Id",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                    },
                };
            APIResult usersResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                userSearch
            );
            if (!usersResult.Success)
            {
                return usersResult;
            }

            // Any Data that is not a list of dictionaries becomes null here and is reported as
            // USER_NOT_FOUND.
            List<Dictionary<string, object?>>? users =
                usersResult.Data as List<Dictionary<string, object?>>;
            if (users is null || users.Count == 0)
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .USER_NOT_FOUND.GetAPIResult();
            }

            // The dictionary indexer throws if the row has no Password key, and that exception
            // lands in the generic catch. A stored empty hash means no password has been set yet,
            // and it is reported as a wrong old password.
            string storedPasswordHash = users[0]["Password"]?.ToString() ?? "";
            if (storedPasswordHash.Length == 0)
            {
                return ErrorCodes
                    .Get()
                    .Authentication()
                    .INVALID_PASSWORD.GetAPIResult("OldPassword");
            }

            // The old password is checked against the stored hash through the hash provider's
            // Validate action; Success means the two match.
            TalteRexComponentActionRequest verifyOld = new()
            {
                Action = Actions
                    .Get()
                    .Provider()
                    .Hash()
                    .Validate,
                Data = new HashValidateRequestModel
                {
                    Text = request.OldPassword,
                    Hash = storedPasswordHash,
                },
            };
            bool oldOk = (await _componentContext.Actions.RunAction(verifyOld)).Success;
            if (!oldOk)
            {
                return ErrorCodes
                    .Get()
                    .Authentication()
                    .INVALID_PASSWORD.GetAPIResult("OldPassword");
            }

            // The same Validate action is reused with the new password. Success here means the new
            // password hashes to the current one, so it is refused.
            TalteRexComponentActionRequest checkNew = new()
            {
                Action = Actions
                    .Get()
                    .Provider()
                    .Hash()
                    .Validate,
                Data = new HashValidateRequestModel
                {
                    Text = request.Password,
                    Hash = storedPasswordHash,
                },
            };
            bool sameAsOld = (await _componentContext.Actions.RunAction(checkNew)).Success;
            if (sameAsOld)
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .NEW_PASSWORD_MUST_BE_DIFFERENT.GetAPIResult("Password");
            }

            // The audit event below is recorded only when the write succeeds; the write's result
            // is returned unchanged either way.
            APIResult changeResult = await ChangePasswordAsync(userId, request.Password);

            if (changeResult.Success)
            {
                // A row without an Email key, or with a null email, is recorded with an empty
                // string.
                string email =
                    users[0].TryGetValue("Email", out object? emailObj)
                        ? (emailObj?.ToString() ?? "")
                        : "";
                await RecordAuthEventAsync("PASSWORD_CHANGE", true, userId, email, context);
            }

            return changeResult;
        }
        catch (TalteRexException ase)
        {
            return ase.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Serves accounts that have no stored password yet. Instead of writing a password directly, it
    /// hands the account's email to the ForgotPassword flow.
    /// </summary>
    public async Task<APIResult> SetPassword(object? obj)
    {
        try
        {
            HttpContext? ctx = _contextAccessor.HttpContext;
            Guid userId = ResolveCurrentUserId(ctx);
            if (userId == Guid.Empty)
            {
                return ErrorCodes
                    .Get()
                    .Authentication()
                    .SESSION_EXPIRED.GetAPIResult();
            }

            List<DatabaseQuerySearchItem> search =
                new()
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Id",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                    },
                };

            APIResult usersResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                search
            );
            // A failed query, data of an unexpected shape and an empty result all map to
            // USER_NOT_FOUND. ChangePassword differs here, because it passes a failed query result
            // back as it is.
            if (
                !usersResult.Success
                || usersResult.Data is not List<Dictionary<string, object?>> rows
                || rows.Count == 0
            )
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .USER_NOT_FOUND.GetAPIResult();
            }

            string existing =
                rows[0].TryGetValue("Password", out object? pObj)
                    ? (pObj?.ToString() ?? "")
                    : "";
            // Any non-empty stored value blocks this path; those users must go through
            // ChangePassword.
            if (!string.IsNullOrEmpty(existing))
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .PASSWORD_ALREADY_SET.GetAPIResult();
            }

            string email =
                rows[0].TryGetValue("Email", out object? eObj)
                    ? (eObj?.ToString() ?? "")
                    : "";
            // The ForgotPassword result is returned as it is. The email is empty if the record has
            // no Email value.
            return await ForgotPassword(email);
        }
        catch (TalteRexException ase)
        {
            return ase.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// The target user comes from the payload's Id, not from the session. Neither the old password
    /// nor the same-as-old check applies on this path.
    /// </summary>
    public async Task<APIResult> ChangeUserPassword(object? obj)
    {
        try
        {
            ChangeUserPasswordModel? model =
                ActionHelper.DeserializeSingleValue<ChangeUserPasswordModel>(obj);

            if (model == null)
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .DATA_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }

            if (model.Id == Guid.Empty)
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .USER_ID_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Id");
            }

            // A null or whitespace-only password returns PASSWORD_TOO_SHORT without a field name.
            // This method does not itself apply ChangePassword's 8-character minimum.
            if (string.IsNullOrWhiteSpace(model.Password))
            {
                return ErrorCodes
                    .Get()
                    .Authentication()
                    .PASSWORD_TOO_SHORT.GetAPIResult();
            }

            APIResult? strengthError = ValidateNewPasswordStrength(model.Password);
            if (strengthError is not null)
            {
                return strengthError;
            }

            return await ChangePasswordAsync(model.Id, model.Password);
        }
        catch (TalteRexException ase)
        {
            return ase.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Decides whether a login finishes at once through GetUserInfo or stops with an MFA challenge
    /// token. The MFA lookup needs a usable Id in the user record.
    /// </summary>
    private async Task<APIResult> CompleteLoginOrChallengeForMfaAsync(
        Dictionary<string, object?> userRecord,
        HttpContext httpContext
    )
    {
        // If the Id is missing, cannot be parsed as a Guid or is Guid.Empty, the MFA lookup is
        // skipped and the login completes directly.
        if (!Guid.TryParse(userRecord.TryGetValue("Id", out object? idRaw) ? idRaw?.ToString() : null,
            out Guid userId) || userId == Guid.Empty)
        {
            return await GetUserInfo(userRecord, httpContext);
        }

        APIResult mfaResult = await GetRecordsActionResult(
            "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
            new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = "User",
                    CaseSensitive = false,
                    Condition = AttributeCondition.Equal,
                    Value = userId,
                },
            }
        );

        bool enabled = false;
        // MFA counts as enabled only if the query succeeded, returned at least one row, and that
        // first row's Enabled value parses as a bool that is true. "True" passes; "1" fails to
        // parse, so no challenge is issued. A missing key is treated as "false".
        if (
            mfaResult.Success
            && mfaResult.Data is List<Dictionary<string, object?>> { Count: > 0 } mfaRows
            && bool.TryParse(
                mfaRows[0].TryGetValue("Enabled", out object? enabledRaw)
                    ? enabledRaw?.ToString()
                    : "false",
                out enabled
            )
            && enabled
        )
        {
            // The challenge record and the JWT share this sid. The record expires 5 minutes after
            // it is created, in UTC.
            Guid sid = Guid.NewGuid();
            DateTime expiry = DateTime.UtcNow.AddMinutes(5);

            await InsertUserTokenRecord(
                userId,
                sid,
                expiry,
                TalteRexTokenTypesConstant.MfaChallengeToken,
                httpContext
            );

            string challengeToken = JWT.GenerateMfaChallengeJWT(userId, sid, _componentContext);

            // Only the challenge token is returned on this branch; GetUserInfo is not called.
            return SuccessCodes
                .Get()
                .IdentityAuthentication()
                .MFA_CHALLENGE_REQUIRED.GetAPIResult(
                    new Dictionary<string, object>
                    {
                        { "ChallengeToken", challengeToken },
                    }
                );
        }

        return await GetUserInfo(userRecord, httpContext);
    }

    /// <summary>
    /// Resolves the user the same way ChangePassword does, but gives Guid.Empty on every failure
    /// instead of an error result. A null context also gives Guid.Empty.
    /// </summary>
    private Guid ResolveCurrentUserId(HttpContext? httpContext)
    {
        if (httpContext is null)
        {
            return Guid.Empty;
        }

        Guid userId = (Guid)GetUserId(httpContext.User).Data!;

        if (userId == Guid.Empty)
        {
            httpContext.Request.Cookies.TryGetValue(
                TalteRexCookie.RefreshToken.ToString(),
                out string? cookie
            );
            // Thanks to short-circuiting, the JWT checks run only when the cookie is non-blank.
            if (
                !string.IsNullOrWhiteSpace(cookie)
                && JWT.IsJWTValid(cookie, _componentContext)
                && JWT.IsRefreshCookieValid(cookie, _componentContext)
            )
            {
                userId = JWT.GetUserId(cookie);
            }
        }

        return userId;
    }

    /// <summary>
    /// Enrols the current user in MFA. It refuses if MFA is already enabled. Otherwise it generates
    /// and encrypts a new secret, replaces the user's MFA row and recovery codes, and returns the
    /// plain secret, an otpauth URI and the recovery codes. The new MFA row is stored with Enabled
    /// false, and this method never sets it to true.
    /// </summary>
    public async Task<APIResult> SetupMfa()
    {
        try
        {
            HttpContext? ctx = _contextAccessor.HttpContext;
            Guid userId = ResolveCurrentUserId(ctx);
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().SESSION_EXPIRED
                    .GetAPIResult();
            }

            APIResult mfaResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                    },
                }
            );

            // This uses the same enabled test as the login step. A row that exists with Enabled
            // false does not block, so calling this again replaces an unfinished enrolment.
            bool enabled = false;
            if (
                mfaResult.Success
                && mfaResult.Data is List<Dictionary<string, object?>> { Count: > 0 } mfaRows
                && bool.TryParse(
                    mfaRows[0].TryGetValue("Enabled", out object? enabledRaw)
                        ? enabledRaw?.ToString()
                        : "false",
                    out enabled
                )
                && enabled
            )
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .MFA_ALREADY_ENABLED.GetAPIResult();
            }

            // The secret is encrypted before anything is deleted, so an encryption failure leaves
            // the user's existing MFA rows untouched.
            byte[] secret = Totp.GenerateSecret();
            string secretBase32 = Totp.Base32Encode(secret);
            string? encryptedSecret = await EncryptMfaSecretAsync(secretBase32);
            if (encryptedSecret == null)
            {
                return IdentityAuthenticationPluginErrorCodeExtension
                    .IdentityAuthentication(ErrorCodes.Get())
                    .MFA_SECRET_ENCRYPTION_FAILED.GetAPIResult();
            }

            // The previous secret and recovery codes are removed before the new ones are inserted.
            await DeleteAllRowsForUserAsync(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                userId
            );
            await DeleteAllRowsForUserAsync(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES",
                userId
            );

            APIResult mfaInsertResult = await InsertRecordActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                new Dictionary<string, object>
                {
                    { "User", userId },
                    { "EncryptedSecret", encryptedSecret },
                    { "Enabled", false },
                },
                userId
            );
            if (!mfaInsertResult.Success)
            {
                return mfaInsertResult;
            }

            // Only a hash of each recovery code is stored; the plain codes appear once, in the
            // response.
            List<string> recoveryCodes = RecoveryCodes.Generate();

            foreach (string code in recoveryCodes)
            {
                string codeHash = await HashTextAsync(code);
                APIResult codeInsertResult = await InsertRecordActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES",
                    new Dictionary<string, object>
                    {
                        { "User", userId },
                        { "CodeHash", codeHash },
                        { "Used", false },
                    },
                    userId
                );
                // The loop stops at the first failed insert and returns that result.
                if (!codeInsertResult.Success)
                {
                    return codeInsertResult;
                }
            }

            // The issuer starts as a fixed default and is replaced by the branding name when one
            // is configured and non-blank.
            string issuer = "Dorravel";
            TalteRexComponentActionRequest brandingConfigRequest = new()
            {
                Action = Actions
                    .Get()
                    .Provider()
                    .Branding()
                    .GetBrandSettings,
            };
            APIResult? brandingConfigResult = await _componentContext.Actions.RunAction(
                brandingConfigRequest
            );
            // A null branding result, Data that is not a Dictionary<string, object>, or a blank
            // name all keep the default issuer.
            if (
                brandingConfigResult?.Data is Dictionary<string, object> brandingConfigData
                && brandingConfigData.TryGetValue(
                    "OBROVIK_BRANDING_NAME",
                    out object? configuredIssuer
                )
                && !string.IsNullOrWhiteSpace(configuredIssuer?.ToString())
            )
            {
                issuer = configuredIssuer.ToString()!;
            }

            List<DatabaseQuerySearchItem> userSearch =
                new()
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Id",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                    },
                };
            APIResult foundUsersForSetup = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                userSearch
            );
            // The email labels the account in the URI. It falls back to an empty string if the
            // user lookup fails or the row has no email.
            string email =
                foundUsersForSetup.Success
                && foundUsersForSetup.Data is List<Dictionary<string, object?>> { Count: > 0 } setupUsers
                && setupUsers[0].TryGetValue("Email", out object? emailObj)
                    ? (emailObj?.ToString() ?? "")
                    : "";
            // The URI is built from the raw secret bytes; the Base32 form is sent separately,
            // under Secret.
            string otpAuthUri = Totp.BuildOtpAuthUri(issuer, email, secret);

            Dictionary<string, object> response =
                new()
                {
                    { "Secret", secretBase32 },
                    {
                        "OtpAuthUri",
                        otpAuthUri
                    },
                    {
                        "RecoveryCodes",
                        recoveryCodes
                    },
                };

            return SuccessCodes
                .Get()
                .IdentityAuthentication()
                .MFA_SETUP_STARTED.GetAPIResult(response);
        }
        catch (TalteRexException ase)
        {
            return ase.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }
}
