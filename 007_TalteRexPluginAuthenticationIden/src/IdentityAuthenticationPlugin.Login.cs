/*
 * Signs users in by user name or e-mail and password, and manages the refresh tokens stored for
 * them. Login throttles by account key and client IP, looks the user up, checks the password
 * through the hash provider action, and writes an audit event on every outcome. It then either
 * completes the login or starts e-mail verification. A refresh token is a JWT whose sid claim
 * names a row in the user-tokens collection: IsRefreshTokenValid requires that row to exist,
 * RemoveUserTokenRecord deletes it, and GetUserIdFromRefreshToken and UpdateTokens build on the
 * validity check to reissue tokens. When no token string is passed, the request's refresh-token
 * cookie is used.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Checks only the token's own contents (token-type claim equal to RefreshToken, not expired,
    /// non-empty user id) with no store lookup; any exception, such as an unparsable string, yields
    /// false.
    /// </summary>
    private static bool IsRefreshTokenStructurallyValid(string refreshToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(refreshToken))
                return false;

            // ReadJwtToken parses the token without validating its signature and throws on
            // malformed input, which the catch below turns into false.
            var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var token = handler.ReadJwtToken(refreshToken);
            if (token?.Claims == null || !token.Claims.Any())
                return false;

            // Claim types are matched by substring, so the first claim whose type contains the
            // configured token-type name is the one read below.
            if (!token.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])))
                return false;

            var tokenType = token.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])).Value;
            if (tokenType != JWTTokenTypes.refresh_token.ToString())
                return false;

            if (TalteRex.Plugin.Authentication.Identity.Helpers.JWT.IsJWTExpired(refreshToken))
                return false;

            return TalteRex.Plugin.Authentication.Identity.Helpers.JWT.GetUserId(refreshToken) != Guid.Empty;
        }
        catch
        {
            // Parse errors and helper failures all end here as false, so callers never see an
            // exception from this check.
            return false;
        }
    }

    /// <summary>
    /// Accepts a token only when the JWT helper's validity check, its refresh-cookie check and a
    /// non-empty user id all pass, evaluated left to right with short-circuiting; it does not
    /// consult the token store.
    /// </summary>
    private bool IsRefreshTokenAccepted(string refreshToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
            return false;

        return TalteRex.Plugin.Authentication.Identity.Helpers.JWT.IsJWTValid(refreshToken, _componentContext)
            && TalteRex.Plugin.Authentication.Identity.Helpers.JWT.IsRefreshCookieValid(refreshToken, _componentContext)
            && TalteRex.Plugin.Authentication.Identity.Helpers.JWT.GetUserId(refreshToken) != Guid.Empty;
    }

    /// <summary>
    /// Revokes a refresh token by deleting its row from the user-tokens collection, so later
    /// IsRefreshTokenValid calls fail for it; returns the database action's result or an error
    /// result, never throws.
    /// </summary>
    private async Task<APIResult> RemoveUserTokenRecord(HttpContext? httpContext, string? refreshToken = null)
    {
        try
        {
            // An explicit token wins; otherwise the refresh-token cookie is used only if the
            // request carries it, else the value stays null and the method reports
            // REFRESH_TOKEN_NOT_VALID.
            var refreshTokenValue = string.IsNullOrWhiteSpace(refreshToken)
                ? (httpContext != null && httpContext.Request.Cookies != null && httpContext.Request.Cookies.Keys.Contains(TalteRexCookie.RefreshToken.ToString())
                    ? httpContext.Request.Cookies[TalteRexCookie.RefreshToken.ToString()]
                    : null)
                : refreshToken;

            if (!string.IsNullOrWhiteSpace(refreshTokenValue))
            {
                // An explicitly passed token is checked structurally only, while a cookie token
                // must pass the JWT helper's validity check and not be expired.
                var tokenLooksUsable = !string.IsNullOrWhiteSpace(refreshToken)
                    ? IsRefreshTokenStructurallyValid(refreshTokenValue)
                    : TalteRex.Plugin.Authentication.Identity.Helpers.JWT.IsJWTValid(refreshTokenValue, _componentContext)
                        && TalteRex.Plugin.Authentication.Identity.Helpers.JWT.IsJWTExpired(refreshTokenValue) == false;

                if (tokenLooksUsable)
                {
                    var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                    var token = handler.ReadJwtToken(refreshTokenValue);

                    // All three claims (sid, user id, token type) must be present before any First
                    // call, because First throws on no match.
                    if (token != null && token.Claims != null
                        && token.Claims.Any(c => c.Type.Contains("sid"))
                        && token.Claims.Any(c => c.Type.Contains(JWTClaimTypes.UserId.ToString()))
                        && token.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType]))
                    )
                    {
                        var jwtTokenType = token.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])).Value;
                        var jwtTokenId = token.Claims.First(c => c.Type.Contains("sid")).Value;
                        // Guid.Parse throws on non-GUID claim text; that lands in the general
                        // catch and returns a GENERIC error carrying the exception message.
                        var jwtTokenIdGuid = string.IsNullOrWhiteSpace(jwtTokenId) ? Guid.Empty : Guid.Parse(jwtTokenId);
                        var jwtUserId = token.Claims.First(c => c.Type.Contains(JWTClaimTypes.UserId.ToString())).Value;
                        var jwtUserIdGuid = string.IsNullOrWhiteSpace(jwtUserId) ? Guid.Empty : Guid.Parse(jwtUserId);

                        if (jwtUserIdGuid != Guid.Empty && jwtTokenIdGuid != Guid.Empty && !string.IsNullOrWhiteSpace(jwtTokenType))
                        {
                            // Only refresh tokens are deleted; any other token type falls through
                            // to the REFRESH_TOKEN_NOT_VALID result.
                            if (jwtTokenType == JWTTokenTypes.refresh_token.ToString())
                            {
                                // These three conditions mirror the lookup in IsRefreshTokenValid,
                                // so the deleted row is exactly the one that check would find.
                                var searchParameters = new List<DatabaseQuerySearchItem> {
                                    new() {
                                        Name = UserRoleName,
                                        CaseSensitive = false,
                                        Condition = AttributeCondition.Equal,
                                        Value = jwtUserIdGuid
                                    },
                                    new() {
                                        Name = "Token",
                                        CaseSensitive = false,
                                        Condition = AttributeCondition.Equal,
                                        Value = jwtTokenIdGuid
                                    },
                                    new() {
                                        Name = "TokenType",
                                        CaseSensitive = false,
                                        Condition = AttributeCondition.Equal,
                                        Value = TalteRexTokenTypesConstant.RefreshToken
                                    }
                                };
                                var removeUserTokenActionRequest = new TalteRexComponentActionRequest
                                {
                                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                                    Data = new DeleteRecordsByConditionsModel
                                    {
                                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                                        Parameters = searchParameters
                                    }
                                };
                                // The delete action's result is returned unchanged, including its
                                // own failure if the database action fails.
                                return await _componentContext.Actions.RunAction(removeUserTokenActionRequest);
                            }
                        }
                    }
                }
            }

            // Reached by every path that deletes nothing: missing token, failed checks, missing
            // claims, empty ids or a non-refresh token type.
            return TalteRex.Abstractions.Core.ErrorCodes.Get().Authentication().REFRESH_TOKEN_NOT_VALID.GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return TalteRex.Abstractions.Core.ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Returns the user id from a refresh token that passes the full store-backed validity check,
    /// or Guid.Empty on any failure or exception.
    /// </summary>
    private async Task<Guid> GetUserIdFromRefreshToken(HttpContext? httpContext, string? refreshToken = null)
    {
        try
        {
            // Short-circuits when neither a token string nor a request context is available, so
            // IsRefreshTokenValid is not called.
            if ((!string.IsNullOrWhiteSpace(refreshToken) || httpContext != null)
                && await IsRefreshTokenValid(httpContext, refreshToken)
            )
            {
                // The cookie is read without a key check because IsRefreshTokenValid returned true
                // only after finding that cookie when no token string was given.
                var refreshTokenValue = !string.IsNullOrWhiteSpace(refreshToken)
                    ? refreshToken
                    : httpContext!.Request.Cookies[TalteRexCookie.RefreshToken.ToString()];

                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var token = handler.ReadJwtToken(refreshTokenValue);

                if (token != null && token.Claims != null
                    && token.Claims.Any(c => c.Type.Contains(JWTClaimTypes.UserId.ToString()))
                )
                {
                    var jwtUserId = token.Claims.First(c => c.Type.Contains(JWTClaimTypes.UserId.ToString())).Value;
                    // A blank claim value maps to Guid.Empty, which callers treat as invalid.
                    return string.IsNullOrWhiteSpace(jwtUserId) ? Guid.Empty : Guid.Parse(jwtUserId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
        }
        return Guid.Empty;
    }

    /// <summary>
    /// A refresh token is valid only if it passes the JWT helper's validity check, is not expired,
    /// carries sid, user id and RefreshToken type claims, and a matching row still exists in the
    /// user-tokens collection.
    /// </summary>
    private async Task<bool> IsRefreshTokenValid(HttpContext? httpContext, string? refreshToken = null)
    {
        try
        {
            // Same source choice as in RemoveUserTokenRecord: explicit token first, otherwise the
            // cookie if present.
            var refreshTokenValue = string.IsNullOrWhiteSpace(refreshToken)
                ? (httpContext?.Request.Cookies != null && httpContext.Request.Cookies.Keys.Contains(TalteRexCookie.RefreshToken.ToString())
                    ? httpContext.Request.Cookies[TalteRexCookie.RefreshToken.ToString()]
                    : null)
                : refreshToken;

            if (!string.IsNullOrWhiteSpace(refreshTokenValue)
                && refreshTokenValue != null
                && TalteRex.Plugin.Authentication.Identity.Helpers.JWT.IsJWTValid(refreshTokenValue, _componentContext)
                && TalteRex.Plugin.Authentication.Identity.Helpers.JWT.IsJWTExpired(refreshTokenValue) == false
            )
            {
                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var token = handler.ReadJwtToken(refreshTokenValue);

                if (token != null && token.Claims != null
                    && token.Claims.Any(c => c.Type.Contains("sid"))
                    && token.Claims.Any(c => c.Type.Contains(JWTClaimTypes.UserId.ToString()))
                    && token.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType]))
                )
                {
                    var jwtTokenType = token.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])).Value;
                    var jwtTokenId = token.Claims.First(c => c.Type.Contains("sid")).Value;
                    var jwtTokenIdGuid = string.IsNullOrWhiteSpace(jwtTokenId) ? Guid.Empty : Guid.Parse(jwtTokenId);
                    var jwtUserId = token.Claims.First(c => c.Type.Contains(JWTClaimTypes.UserId.ToString())).Value;
                    var jwtUserIdGuid = string.IsNullOrWhiteSpace(jwtUserId) ? Guid.Empty : Guid.Parse(jwtUserId);

                    if (jwtUserIdGuid != Guid.Empty && jwtTokenIdGuid != Guid.Empty && !string.IsNullOrWhiteSpace(jwtTokenType))
                    {
                        if (jwtTokenType == JWTTokenTypes.refresh_token.ToString())
                        {
                            var searchParameters = new List<DatabaseQuerySearchItem> {
                                new() {
                                    Name = UserRoleName,
                                    CaseSensitive = false,
                                    Condition = AttributeCondition.Equal,
                                    Value = jwtUserIdGuid
                                },
                                                new() {
                                    Name = "Token",
                                    CaseSensitive = false,
                                    Condition = AttributeCondition.Equal,
                                    Value = jwtTokenIdGuid
                                },
                                new() {
                                    Name = "TokenType",
                                    CaseSensitive = false,
                                    Condition = AttributeCondition.Equal,
                                    Value = TalteRexTokenTypesConstant.RefreshToken
                                }
                            };
                            // The store lookup is what makes revocation effective: once
                            // RemoveUserTokenRecord has deleted the row, this finds nothing and
                            // the token is rejected.
                            var userTokens = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", searchParameters);
                            var data = userTokens.Data as List<Dictionary<string, object?>>;
                            // True only when the lookup succeeded and returned at least one row;
                            // data of any other type than a list of dictionaries counts as no
                            // rows.
                            return userTokens.Success && data?.Count > 0;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
        }
        // Every failed check, non-refresh type and caught exception ends here as false.
        return false;
    }

    /// <summary>
    /// Reissues tokens: resolves the user id through the store-backed refresh-token check, reloads
    /// the user record and hands it to GetUserInfo with both flags true and the same refresh token.
    /// </summary>
    private async Task<dynamic> UpdateTokens(HttpContext httpContext, string? refreshToken = null)
    {
        try
        {
            var userId = await GetUserIdFromRefreshToken(httpContext, refreshToken);

            // Guid.Empty covers invalid, revoked or missing tokens and any exception inside
            // GetUserIdFromRefreshToken.
            if (userId == Guid.Empty)
                return TalteRex.Abstractions.Core.ErrorCodes.Get().Authentication().REFRESH_TOKEN_NOT_VALID.GetAPIResult();

            var userDictionary = await GetUserFromDatabase(userId);
            // A valid token whose user record is gone yields USER_NOT_FOUND instead of new tokens.
            if (userDictionary == null)
                return TalteRex.Abstractions.Core.ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();

            return await GetUserInfo(userDictionary, httpContext, true, true, refreshToken);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return TalteRex.Abstractions.Core.ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Authenticates by user name or e-mail plus password; every failure path records a throttle
    /// failure and a LOGIN_FAILURE audit event with a reason before returning its error result.
    /// </summary>
    public async Task<APIResult> Login(string? username, string? email, string? password)
    {
        // Measures elapsed time for the trace lines written to the console.
        var trace = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            Console.WriteLine("[AuthTrace] Identity.Login START");
            var httpContext = _contextAccessor.HttpContext;
            if (httpContext == null)
                return TalteRex.Abstractions.Core.ErrorCodes.Get().Generic().GENERIC.GetAPIResult("HTTP context unavailable");
            // At least one identifier must be long enough: a user name of 4 or more characters or
            // an e-mail of 6 or more; for example user name "bob" with no e-mail is rejected here
            // before throttling.
            if ((username == null || username.Length < 4) && (email == null || email.Length < 6))
            {
                return TalteRex.Abstractions.Core.ErrorCodes.Get().Authentication().USERNAME_OR_EMAIL_REQUIRED.GetAPIResult("Username, Email");
            }

            // The throttle and audit key is the user name when it is not blank, otherwise the
            // e-mail, otherwise an empty string.
            var throttleAccountKey = string.IsNullOrWhiteSpace(username) ? (email ?? "") : username;
            var clientIp = GetClientIp(httpContext);
            // Blocked attempts are audited and refused before any database lookup; a non-zero
            // delay slows the request down without refusing it.
            var throttleDecision = PasswordThrottle.Evaluate(throttleAccountKey, clientIp);
            if (throttleDecision.Blocked)
            {
                await RecordAuthEventAsync("LOGIN_RATE_LIMITED", false, null, throttleAccountKey, httpContext);
                return TalteRex.Abstractions.Core.ErrorCodes.Get().Authentication().TOO_MANY_ATTEMPTS.GetAPIResult("IP");
            }
            if (throttleDecision.Delay > TimeSpan.Zero)
            {
                await Task.Delay(throttleDecision.Delay);
            }

            // A search condition is added for each identifier that is non-empty, so giving both
            // sends both conditions.
            var searchParameters = new List<DatabaseQuerySearchItem>();
            if (username != null && username.Length > 0)
                searchParameters.Add(new()
                {
                    Name = "Username",
                    Condition = AttributeCondition.Equal,
                    Value = username,
                    CaseSensitive = false
                });
            if (email != null && email.Length > 0)
                searchParameters.Add(new()
                {
                    Name = "Email",
                    Condition = AttributeCondition.Equal,
                    Value = email,
                    CaseSensitive = false
                });
            var result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", searchParameters);
            var rowCount = (result.Data as List<Dictionary<string, object?>>)?.Count ?? 0;
            Console.WriteLine($"[AuthTrace] Identity.Login Users lookup success={result.Success} rows={rowCount} +{trace.ElapsedMilliseconds}ms");
            if (result == null)
                return TalteRex.Abstractions.Core.ErrorCodes.Get().Generic().GENERIC.GetAPIResult("GetRecords returned no result while loading user for login.");
            if (!result.Success)
                return result;
            var resultList = result.Data as List<Dictionary<string, object?>>;
            // Only the first returned row is used; no rows means USER_NOT_FOUND below.
            if ((resultList?.Count ?? 0) > 0)
            {
                // A user whose stored password is missing or empty gets PASSWORD_NOT_SET_UP rather
                // than a hash check.
                if (resultList?[0]["Password"]?.ToString()?.Length > 0)
                {
                    //verify password
                    var passwordRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Hash().Validate,
                        Data = new HashValidateRequestModel
                        {
                            Text = password,
                            Hash = (resultList?[0]?["Password"]?.ToString()) ?? ""
                        }
                    };
                    // The hash provider action decides the match; only a result with Success true
                    // counts, and a null result is treated as a failed password.
                    var passwordResult = await _componentContext.Actions.RunAction(passwordRequest);
                    Console.WriteLine($"[AuthTrace] Identity.Login Hash.Validate success={passwordResult?.Success} +{trace.ElapsedMilliseconds}ms");
                    if (passwordResult?.Success == true)
                    {
                        // A success clears or records in the throttle before the stored hash may
                        // be rewritten by the legacy-hash upgrade.
                        PasswordThrottle.RecordSuccess(throttleAccountKey, clientIp);
                        await UpgradePasswordHashIfLegacyAsync(resultList![0], password);
                        // The audit user id is the row's Id parsed as a GUID, or null when missing
                        // or unparsable.
                        var loggedInUserId = resultList![0].TryGetValue("Id", out var loginUserIdValue) && loginUserIdValue != null
                            && Guid.TryParse(loginUserIdValue.ToString(), out var loginUserId)
                                ? loginUserId
                                : (Guid?)null;
                        await RecordAuthEventAsync("LOGIN_SUCCESS", true, loggedInUserId, throttleAccountKey, httpContext);
                        // E-mail verification is off unless configured; when off, login completes
                        // regardless of the EmailVerified field.
                        var emailVerification = GetAuthBoolConfig("OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION", false);
                        Console.WriteLine($"[AuthTrace] Identity.Login emailVerification={emailVerification} +{trace.ElapsedMilliseconds}ms");
                        if (emailVerification == false)
                        {
                            // When verification is on, EmailVerified is parsed with bool.Parse;
                            // text other than true or false throws and ends in the GENERIC error
                            // result, while a missing value counts as false and leads to
                            // UserVerification.
                            return await CompleteLoginAndCancelPendingDeletionAsync(resultList![0], httpContext, loggedInUserId);
                        }
                        else if (bool.Parse(resultList![0]["EmailVerified"]?.ToString() ?? "false"))
                        {
                            return await CompleteLoginAndCancelPendingDeletionAsync(resultList![0], httpContext, loggedInUserId);
                        }
                        else
                        {
                            return await UserVerification(resultList![0], httpContext);
                        }
                    }
                    // Reached when the hash check did not succeed.
                    PasswordThrottle.RecordFailure(throttleAccountKey, clientIp);
                    await RecordAuthEventAsync("LOGIN_FAILURE", false, null, throttleAccountKey, httpContext, "invalid_password");
                    return TalteRex.Abstractions.Core.ErrorCodes.Get().Authentication().INVALID_PASSWORD.GetAPIResult("Password");
                }
                PasswordThrottle.RecordFailure(throttleAccountKey, clientIp);
                await RecordAuthEventAsync("LOGIN_FAILURE", false, null, throttleAccountKey, httpContext, "password_not_set_up");
                return TalteRex.Abstractions.Core.ErrorCodes.Get().Authentication().PASSWORD_NOT_SET_UP.GetAPIResult("Password");
            }
            // Reached when the lookup returned no rows.
            PasswordThrottle.RecordFailure(throttleAccountKey, clientIp);
            await RecordAuthEventAsync("LOGIN_FAILURE", false, null, throttleAccountKey, httpContext, "user_not_found");
            return TalteRex.Abstractions.Core.ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("Email");
        }
        catch (TalteRexException ex)
        {
            _logger.LogError(ex.Message);
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return TalteRex.Abstractions.Core.ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Admits an external sign-in caller only if its component code appears in the comma-separated
    /// OBROVIK_PROVIDER_EXTERNAL_AUTH list and also equals one fixed component code.
    /// </summary>
    private async Task<bool> IsAllowedExternalAuthCallerAsync(TalteRex.Abstractions.Core.ActionCallerContext actionCallerContext)
    {
        // The list is split on commas, entries are trimmed and blanks dropped; a missing or
        // non-string config value gives an empty list, which rejects every caller.
        var allowed = (await _componentContext.Config.GetConfig("OBROVIK_PROVIDER_EXTERNAL_AUTH", TalteRex.Abstractions.Core.OBROVIKConfiguration.Get().Identity().ExternalAuthProviderPlugins).ConfigureAwait(false) as string ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        // A null caller context becomes an empty code, which never equals the fixed code, so it is
        // rejected.
        var callerCode = actionCallerContext?.ComponentCode ?? "";
        // The list match ignores case but the fixed-code comparison is exact; for example a caller
        // whose code is the fixed code written in lower case passes the list test and still fails.
        return allowed.Count > 0
            && allowed.Contains(callerCode, StringComparer.InvariantCultureIgnoreCase)
            && callerCode == "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE";
    }
}
