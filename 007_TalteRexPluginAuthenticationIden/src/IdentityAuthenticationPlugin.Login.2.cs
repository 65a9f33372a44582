/*
 * Handles refresh-token checks, refresh-token record removal, token renewal and password login for
 * the identity authentication plugin. A refresh token is taken from an explicit argument or,
 * failing that, from the Refresh cookie. IsRefreshTokenValid decodes it, requires sid, user id and
 * token-type claims with type Refresh, and then looks for a matching row in the user tokens
 * collection. GetUserIdFromRefreshToken and UpdateTokens build on that check to reissue tokens,
 * and RemoveUserTokenRecord deletes a row using the same three conditions. Login validates its
 * input, consults PasswordThrottle, loads the user, validates the password through the hash
 * provider action and records an auth event on each outcome.
 */
using System.Linq;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using System.IdentityModel.Tokens.Jwt;
using TalteRex.Abstractions.Providers.Hash;
using System.Diagnostics;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Decodes the token without any database lookup. It returns true only when the string
        /// parses as a JWT, has a token-type claim whose value equals the Refresh enum name, is not
        /// expired according to JWT.IsJWTExpired, and yields a non-empty user id; any exception
        /// becomes false.
        /// </summary>
        private static bool IsRefreshTokenStructurallyValid(string refreshToken)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(refreshToken))
                {
                    return false;
                }

                // ReadJwtToken only parses the token and throws on malformed text, which the catch
                // below turns into false.
                var jwtToken = new JwtSecurityTokenHandler().ReadJwtToken(refreshToken);
                if (jwtToken?.Claims == null || !jwtToken.Claims.Any())
                {
                    return false;
                }

                // Refresh endpoint must always receive refresh tokens.
                if (!jwtToken.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])))
                {
                    return false;
                }
                // Claim types are matched by substring, so the first claim whose type contains the
                // configured token-type name supplies the value; a value of "Access" fails here
                // while "Refresh" passes.
                if (jwtToken.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])).Value != JWTTokenTypes.Refresh.ToString())
                {
                    return false;
                }

                if (JWT.IsJWTExpired(refreshToken))
                {
                    return false;
                }

                // A Guid.Empty user id means the token names no usable user, so it is refused even
                // if it is well formed and unexpired.
                return JWT.GetUserId(refreshToken) != Guid.Empty;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires JWT.IsJWTValid, JWT.IsRefreshCookieValid and a non-empty user id. The
        /// &amp;&amp; chain stops at the first failing check, so later checks never run on a token
        /// that already failed.
        /// </summary>
        private bool IsRefreshTokenAccepted(string refreshToken)
        {
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return false;
            }

            return JWT.IsJWTValid(refreshToken, _componentContext) && JWT.IsRefreshCookieValid(refreshToken, _componentContext) && JWT.GetUserId(refreshToken) != Guid.Empty;
        }

        /// <summary>
        /// Deletes the stored record for a refresh token and returns the delete action's result. A
        /// missing token or any failed claim check gives REFRESH_TOKEN_NOT_VALID, a
        /// TalteRexException keeps its own result, and other exceptions are logged and reported as
        /// GENERIC with their message.
        /// </summary>
        private async Task<APIResult> RemoveUserTokenRecord(HttpContext httpContext, string refreshToken = null)
        {
            try
            {
                // An explicit token takes precedence; otherwise the Refresh cookie is read only
                // when that key exists, and a null context or missing cookie gives null.
                string ctoken = string.IsNullOrWhiteSpace(refreshToken) ? (httpContext?.Request.Cookies != null && httpContext.Request.Cookies.Keys.Contains(TalteRexCookie.Refresh.ToString()) ? httpContext.Request.Cookies[TalteRexCookie.Refresh.ToString()] : null) : refreshToken;
                if (!string.IsNullOrWhiteSpace(ctoken))
                {
                    // The check depends on where the token came from: an explicitly passed token
                    // only needs the decode-only structural check, while a cookie token must pass
                    // JWT.IsJWTValid and must not be expired.
                    bool tokenStructureValid = !string.IsNullOrWhiteSpace(refreshToken)
                        ? IsRefreshTokenStructurallyValid(ctoken)
                        : (JWT.IsJWTValid(ctoken, _componentContext) && !JWT.IsJWTExpired(ctoken));
                    if (tokenStructureValid)
                    {
                        JwtSecurityToken tokenDescriptor = new JwtSecurityTokenHandler().ReadJwtToken(ctoken);
                        if (tokenDescriptor != null && tokenDescriptor.Claims != null)
                        {
                            // The nested Any checks ensure the sid, user id and token-type claims
                            // exist before First is called below, since First throws when nothing
                            // matches.
                            if (tokenDescriptor.Claims.Any(c => c.Type.Contains("sid")))
                            {
                                if (tokenDescriptor.Claims.Any(c => c.Type.Contains(JWTClaimTypes.UserId.ToString())))
                                {
                                    if (tokenDescriptor.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])))
                                    {
                                        string tokenType = tokenDescriptor.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])).Value;
                                        string token = tokenDescriptor.Claims.First(c => c.Type.Contains("sid")).Value;
                                        // Guid.Parse throws on non-GUID text, which lands in the
                                        // generic catch and yields GENERIC rather than
                                        // REFRESH_TOKEN_NOT_VALID.
                                        Guid currentTokenGuid = string.IsNullOrWhiteSpace(token) ? Guid.Empty : Guid.Parse(token);
                                        string id = tokenDescriptor.Claims.First(c => c.Type.Contains(JWTClaimTypes.UserId.ToString())).Value;
                                        Guid currentUser = string.IsNullOrWhiteSpace(id) ? Guid.Empty : Guid.Parse(id);
                                        // Empty claim values become Guid.Empty or an empty type
                                        // and fail here, falling through to the not-valid result.
                                        if (currentUser != Guid.Empty && currentTokenGuid != Guid.Empty && !string.IsNullOrWhiteSpace(tokenType))
                                        {
                                            if (tokenType == JWTTokenTypes.Refresh.ToString())
                                            {
                                                // The three conditions select only the row for this
                                                // user, this sid and the refresh type. Other token
                                                // rows of the same user with a different Token value
                                                // do not match and are kept.
                                                List<DatabaseQuerySearchItem> searchItems =
                                            [
                                                            new() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = currentUser },
                                                            new() { Name = "Token", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = currentTokenGuid },
                                                            new() { Name = "TokenType", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = TalteRexTokenTypesConstant.RefreshToken },
                                                        ];
                                                // The deletion runs as a DeleteRecordsByConditions
                                                // action on the user tokens collection through the
                                                // component action pipeline.
                                                TalteRexComponentActionRequest deleteTokenRecordRequest = new()
                                                {
                                                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                                                    Data = new DeleteRecordsByConditionsModel() { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", Parameters = searchItems }
                                                };
                                                // Whatever the delete action reports, including a
                                                // failure, is passed straight back to the caller.
                                                return await _componentContext.Actions.RunAction(deleteTokenRecordRequest);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached when there is no token or when any structural or claim check above
                // fails.
                return ErrorCodesExtensions.GetAPIResult(AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).REFRESH_TOKEN_NOT_VALID, "");
            }
            catch (TalteRexException hwEx)
            {
                return hwEx.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, ex.Message);
            }
        }

        /// <summary>
        /// Returns the user id only after IsRefreshTokenValid has confirmed a stored token record.
        /// Every failure or exception yields Guid.Empty, which UpdateTokens treats as an invalid
        /// refresh token.
        /// </summary>
        private async Task<Guid> GetUserIdFromRefreshToken(HttpContext httpContext, string refreshToken = null)
        {
            try
            {
                // With neither an explicit token nor an HTTP context there is nothing to read, so
                // the method falls through to Guid.Empty.
                if (
                    (!string.IsNullOrWhiteSpace(refreshToken) || httpContext != null) &&
                    await IsRefreshTokenValid(httpContext, refreshToken))
                {
                    // Uses the same precedence as the validation: the explicit token first,
                    // otherwise the cookie. The indexer is reached only after validation has found
                    // a cookie token.
                    string cookieValue = !string.IsNullOrWhiteSpace(refreshToken)
                        ? refreshToken
                        : httpContext!.Request.Cookies[TalteRexCookie.Refresh.ToString()];
                    var tokenDescriptor = new JwtSecurityTokenHandler().ReadJwtToken(cookieValue);
                    if (tokenDescriptor != null && tokenDescriptor.Claims != null)
                    {
                        if (tokenDescriptor.Claims.Any(c => c.Type.Contains(JWTClaimTypes.UserId.ToString())))
                        {
                            string id = tokenDescriptor.Claims.First(c => c.Type.Contains(JWTClaimTypes.UserId.ToString())).Value;
                            // A user id claim that is not a GUID throws here; the exception is
                            // logged and Guid.Empty is returned.
                            return string.IsNullOrWhiteSpace(id) ? Guid.Empty : Guid.Parse(id);
                        }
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
        /// Performs the full check: the JWT must pass JWT.IsJWTValid and not be expired, must carry
        /// the sid, user id and Refresh-type claims, and must have a stored row in the user tokens
        /// collection.
        /// </summary>
        private async Task<bool> IsRefreshTokenValid(HttpContext httpContext, string refreshToken = null)
        {
            try
            {
                string ctoken = string.IsNullOrWhiteSpace(refreshToken) ? (httpContext?.Request.Cookies != null && httpContext.Request.Cookies.Keys.Contains(TalteRexCookie.Refresh.ToString()) ? httpContext.Request.Cookies[TalteRexCookie.Refresh.ToString()] : null) : refreshToken;
                if (!string.IsNullOrWhiteSpace(ctoken))
                {
                    if (ctoken != null && JWT.IsJWTValid(ctoken, _componentContext) && !JWT.IsJWTExpired(ctoken))
                    {
                        JwtSecurityToken tokenDescriptor = new JwtSecurityTokenHandler().ReadJwtToken(ctoken);
                        if (tokenDescriptor != null && tokenDescriptor.Claims != null)
                        {
                            if (tokenDescriptor.Claims.Any(c => c.Type.Contains("sid")))
                            {
                                if (tokenDescriptor.Claims.Any(c => c.Type.Contains(JWTClaimTypes.UserId.ToString())))
                                {
                                    if (tokenDescriptor.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])))
                                    {
                                        string tokenType = tokenDescriptor.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])).Value;
                                        string token = tokenDescriptor.Claims.First(c => c.Type.Contains("sid")).Value;
                                        Guid currentTokenGuid = string.IsNullOrWhiteSpace(token) ? Guid.Empty : Guid.Parse(token);
                                        string id = tokenDescriptor.Claims.First(c => c.Type.Contains(JWTClaimTypes.UserId.ToString())).Value;
                                        Guid currentUser = string.IsNullOrWhiteSpace(id) ? Guid.Empty : Guid.Parse(id);
                                        if (currentUser != Guid.Empty && currentTokenGuid != Guid.Empty && !string.IsNullOrWhiteSpace(tokenType))
                                        {
                                            if (tokenType == JWTTokenTypes.Refresh.ToString())
                                            {
                                                List<DatabaseQuerySearchItem> searchItems =
                                            [
                                                            new() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = currentUser },
                                                            new() { Name = "Token", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = currentTokenGuid },
                                                            new() { Name = "TokenType", CaseSensitive = false, Condition = AttributeCondition.Equals, Value = TalteRexTokenTypesConstant.RefreshToken },
                                                        ];
                                                // The lookup uses the same three conditions as the
                                                // deletion in RemoveUserTokenRecord. A token whose
                                                // row has been removed therefore fails here even
                                                // while the JWT itself is still valid and unexpired.
                                                var tokenRecord = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", searchItems);
                                                List<Dictionary<string, object>>? records = tokenRecord.Data as List<Dictionary<string, object>>;
                                                // Data that is not a List<Dictionary<string,
                                                // object>> counts as zero rows, so the result is
                                                // false even when the lookup succeeded.
                                                return tokenRecord.Success && (records?.Count ?? 0) > 0;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, such as a malformed GUID claim, are logged and the token is treated
                // as invalid.
                _logger.LogError(ex, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Renews tokens in three steps: it resolves the user id (which includes the stored-record
        /// check), loads the user, and passes the user and the refresh token to GetUserInfo. Errors
        /// come back as APIResult objects inside the object return type.
        /// </summary>
        private async Task<object> UpdateTokens(HttpContext httpContext, string refreshToken = null)
        {
            try
            {
                Guid userId = await GetUserIdFromRefreshToken(httpContext, refreshToken);

                // Guid.Empty covers every refresh failure (no token, bad claims, no stored row,
                // exception), so all of them map to REFRESH_TOKEN_NOT_VALID.
                if (userId == Guid.Empty)
                {
                    return ErrorCodesExtensions.GetAPIResult(AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).REFRESH_TOKEN_NOT_VALID, "");
                }

                Dictionary<string, object>? user = await GetUserFromDatabase(userId);
                if (user == null)
                {
                    return ErrorCodesExtensions.GetAPIResult(AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND, "");
                }

                return await GetUserInfo(user, httpContext, true, true, refreshToken);
            }
            catch (TalteRexException hwEx)
            {
                return hwEx.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, ex.Message);
            }
        }

        public async Task<APIResult> Login(string? username, string? email, string? password)
        {
            // Elapsed milliseconds from this stopwatch are appended to each trace line, so the
            // cost of each login step can be followed.
            var trace = Stopwatch.StartNew();
            try
            {
                Console.WriteLine("[AuthTrace] Identity.Login START");
                // The HTTP context is needed for the client IP, for auth event recording and for
                // completing the login, so the method stops without it.
                HttpContext httpContext = _contextAccessor.HttpContext;
                if (httpContext == null)
                {
                    return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "HTTP context unavailable");
                }

                if (username == null || username.Length < 4)
                {
                    if (email == null || email.Length < 6)
                    {
                        return ErrorCodesExtensions.GetAPIResult(AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USERNAME_OR_EMAIL_REQUIRED, "Username, Email");
                    }
                }

                // The throttle key is the username when it is present, otherwise the email,
                // otherwise an empty string.
                string throttleAccountKey = string.IsNullOrWhiteSpace(username) ? (email ?? "") : username;
                string clientIp = GetClientIp(httpContext)!;
                // Throttling is evaluated before any database lookup, so a blocked key and IP pair
                // gets TOO_MANY_ATTEMPTS without the user record being read. A non-zero delay is
                // waited out before the login continues.
                var throttleDecision = PasswordThrottle.Evaluate(throttleAccountKey, clientIp);
                if (throttleDecision.Blocked)
                {
                    await RecordAuthEventAsync("LOGIN_RATE_LIMITED", false, null, throttleAccountKey, httpContext);
                    return ErrorCodesExtensions.GetAPIResult(AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).TOO_MANY_ATTEMPTS, "IP");
                }

                if (throttleDecision.Delay > TimeSpan.Zero)
                {
                    await Task.Delay(throttleDecision.Delay);
                }

                // Username and email each add a condition only when non-empty; when both are
                // supplied, both conditions are sent in the same list.
                List<DatabaseQuerySearchItem> searchItems = [];
                if (username != null && username.Length > 0)
                {
                    searchItems.Add(new DatabaseQuerySearchItem { Name = "Username", Condition = AttributeCondition.Equals, Value = username, CaseSensitive = false });
                }
                if (email != null && email.Length > 0)
                {
                    searchItems.Add(new DatabaseQuerySearchItem { Name = "Email", Condition = AttributeCondition.Equals, Value = email, CaseSensitive = false });
                }

                APIResult? apiResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", searchItems);
                int userCount = (apiResult.Data as List<Dictionary<string, object>>)?.Count ?? 0;
                Console.WriteLine($"[AuthTrace] Identity.Login Users lookup success={apiResult.Success} rows={userCount} +{trace.ElapsedMilliseconds}ms");
                if (apiResult == null)
                {
                    return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "GetRecords returned no result while loading user for login.");
                }

                // A failed user lookup is returned to the caller unchanged.
                if (!apiResult!.Success)
                {
                    return apiResult;
                }

                List<Dictionary<string, object>>? result = apiResult.Data as List<Dictionary<string, object>>;
                // Only the first matching row is used for the password check and for everything
                // after it.
                if ((result?.Count ?? 0) > 0)
                {
                    // A row whose Password is null or empty is treated as an account without a
                    // password set up.
                    if (result![0]["Password"]?.ToString()?.Length > 0)
                    {

                        // The hash provider's Validate action compares the plain password with the
                        // stored hash. A Success result is the only thing that marks the password
                        // as correct.
                        var passwordValidationRequest = new TalteRexComponentActionRequest()
                        {
                            Action = HashProviderActionsExtension.Hash(ProviderActionsExtension.Provider(Actions.Get())).Validate,
                            Data = new HashValidateRequestModel()
                            {
                                Text = password!,
                                Hash = result[0]?["Password"]?.ToString() ?? ""
                            }
                        };
                        bool hashValidated = false;
                        {
                            var rr = await _componentContext.Actions.RunAction(passwordValidationRequest);
                            Console.WriteLine($"[AuthTrace] Identity.Login Hash.Validate success={rr?.Success} +{trace.ElapsedMilliseconds}ms");
                            // A null result or Success false leaves hashValidated false, which
                            // counts as a wrong password.
                            if (rr?.Success == true) { hashValidated = true; }
                        }
                        if (hashValidated)
                        {
                            // The success is recorded for this key and IP pair. The plain password
                            // is then passed to UpgradePasswordHashIfLegacyAsync together with the
                            // user row.
                            PasswordThrottle.RecordSuccess(throttleAccountKey, clientIp);
                            await UpgradePasswordHashIfLegacyAsync(result[0], password!);
                            // The Id is optional: a missing or non-GUID value gives null, which is
                            // passed on to event recording and to login completion.
                            Guid? loggedInUserId = result[0].TryGetValue("Id", out object? idObj) && idObj != null && Guid.TryParse(idObj.ToString(), out Guid parsedId)
                                ? parsedId
                                : (Guid?)null;
                            await RecordAuthEventAsync("LOGIN_SUCCESS", true, loggedInUserId, throttleAccountKey, httpContext);
                            // False is passed as the fallback argument for the email-verification
                            // setting.
                            bool emailVerificationEnabled = GetAuthBoolConfig("OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION", false);
                            Console.WriteLine($"[AuthTrace] Identity.Login emailVerification={emailVerificationEnabled} +{trace.ElapsedMilliseconds}ms");
                            if (!emailVerificationEnabled)
                            {
                                return await CompleteLoginAndCancelPendingDeletionAsync(result[0], httpContext, loggedInUserId);
                            }

                            // A missing EmailVerified value counts as false. Any text other than
                            // "true" or "false" (case-insensitive) makes bool.Parse throw, which
                            // ends in the GENERIC result.
                            if (bool.Parse(result[0]["EmailVerified"]?.ToString() ?? "false"))
                            {
                                return await CompleteLoginAndCancelPendingDeletionAsync(result[0], httpContext, loggedInUserId);
                            }

                            // A user who has not verified their email is routed to
                            // UserVerification instead of receiving a completed login.
                            return await UserVerification(result[0], httpContext);
                        }
                        else
                        {
                            // Every failure branch records a failure against the same key and IP,
                            // so wrong passwords, unset passwords and unknown users all feed the
                            // throttle.
                            PasswordThrottle.RecordFailure(throttleAccountKey, clientIp);
                            await RecordAuthEventAsync("LOGIN_FAILURE", false, null, throttleAccountKey, httpContext, "invalid_password");
                            return ErrorCodesExtensions.GetAPIResult(AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).INVALID_PASSWORD, "Password");
                        }
                    }
                    else
                    {
                        // Recorded with the reason password_not_set_up, so it can be told apart
                        // from a wrong password in the auth event log.
                        PasswordThrottle.RecordFailure(throttleAccountKey, clientIp);
                        await RecordAuthEventAsync("LOGIN_FAILURE", false, null, throttleAccountKey, httpContext, "password_not_set_up");
                        return ErrorCodesExtensions.GetAPIResult(AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_NOT_SET_UP, "Password");
                    }
                }
                else
                {
                    // An unknown username or email is counted as a failure in the same way as a
                    // wrong password.
                    PasswordThrottle.RecordFailure(throttleAccountKey, clientIp);
                    await RecordAuthEventAsync("LOGIN_FAILURE", false, null, throttleAccountKey, httpContext, "user_not_found");
                    return ErrorCodesExtensions.GetAPIResult(AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND, "Email");
                }
            }
            catch (TalteRexException hwEx)
            {
                // A TalteRexException keeps its own error code in the returned result, and only
                // its message is logged.
                _logger.LogError(hwEx.Message);
                return hwEx.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, ex.Message);
            }
        }

        /// <summary>
        /// Allows a caller only when the configured comma-separated list is non-empty, contains the
        /// caller's component code ignoring case, and the code is exactly
        /// OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE. For example, with raw
        /// "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE, other", a lowercase caller code matches the list
        /// but fails the exact comparison.
        /// </summary>
        private async Task<bool> IsAllowedExternalAuthCallerAsync(ActionCallerContext actionCallerContext)
        {
            // A configuration value that is not a string becomes an empty string, which leads to
            // an empty allowlist and false.
            string raw = await _componentContext.Config.GetConfig("OBROVIK_PROVIDER_EXTERNAL_AUTH", IdentityAuthenticationPluginOBROVIKConfigurationExtension.Identity(OBROVIKConfiguration.Get()).ExternalAuthProviderPlugins).ConfigureAwait(false) as string ?? "";
            var allowlist = raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                               .Select(x => x.Trim())
                               .Where(x => !string.IsNullOrWhiteSpace(x))
                               .ToList();

            if (allowlist.Count == 0) { return false; }

            // A null caller context gives an empty component code, which matches no trimmed,
            // non-empty list entry.
            string callerComponentCode = actionCallerContext?.ComponentCode ?? "";
            return allowlist.Contains(callerComponentCode, StringComparer.InvariantCultureIgnoreCase) && callerComponentCode == "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE";
        }
    }
}
