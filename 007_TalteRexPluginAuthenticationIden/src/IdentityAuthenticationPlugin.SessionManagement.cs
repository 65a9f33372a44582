/*
 * Completes token-driven account flows for the identity plugin: finishing a password reset,
 * applying an email change and refreshing session tokens. ResetPassword and ResetEmail share one
 * pipeline. They validate the JWT and require id, token-type and jti claims with a matching type.
 * They then find a stored record in OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS by user, jti and
 * type, change the user's data, and delete that record with the same search parameters.
 * RefreshToken takes the refresh token from the payload or from cookies, decides whether a refresh
 * is due, and hands off to UpdateTokens. Each method turns TalteRexException into its own result
 * and logs other exceptions as GENERIC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin
    {
        /// <summary>
        /// Sets a new password from a reset-password JWT. Every rejection is returned as an
        /// APIResult rather than thrown. Password rules run first, so a request with both a weak
        /// password and a bad token reports the password error.
        /// </summary>
        public async Task<APIResult> ResetPassword(ResetPasswordModel request)
        {
            try
            {
                HttpContext? context = _contextAccessor.HttpContext;
                // A null password counts as too short. The minimum is 8 characters: "abc1234" has
                // 7 and is rejected, while "abc12345" passes this check.
                if (request.Password == null || request.Password.Length < 8)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_TOO_SHORT.GetAPIResult("Password");
                }
                if (request.Password != request.ConfirmPassword)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_NOT_MATCHED.GetAPIResult("Password");
                }
                // The breach lookup runs before the token is examined, so it happens even for
                // requests whose token will later be refused.
                if (await BreachedPasswordChecker.IsBreachedAsync(request.Password!))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).BREACHED_PASSWORD.GetAPIResult("Password");
                }

                // An empty or null token, or one JWT.IsJWTValid rejects, ends here with
                // TOKEN_INVALID before any claim is read.
                if (request.Token == null || request.Token.Length == 0 || !JWT.IsJWTValid(request.Token, _componentContext))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).TOKEN_INVALID.GetAPIResult();
                }

                string token = request.Token;
                string password = request.Password;

                // Expiry gets its own code, TOKEN_EXPIRED, for a token that IsJWTValid has already
                // accepted.
                if (JWT.IsJWTExpired(request.Token))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).TOKEN_EXPIRED.GetAPIResult();
                }

                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                // Claims are read without signature checking here; authenticity rests on the
                // IsJWTValid call above.
                var jwtToken = handler.ReadJwtToken(token);
                if (jwtToken != null && jwtToken.Claims != null)
                {
                    // Claim types are matched with Contains, so any type whose name includes the
                    // expected text qualifies, and First later takes the first such claim in token
                    // order. A missing id, token-type or jti claim makes every nested test fail
                    // and falls through to TOKEN_INVALID at the end.
                    if (jwtToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.Id.ToString())))
                    {
                        if (jwtToken.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])))
                        {
                            if (jwtToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.Jti.ToString())))
                            {

                                string? tokenTypeClaimValue = jwtToken.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])).Value;
                                if (!string.IsNullOrWhiteSpace(tokenTypeClaimValue))
                                {
                                    // Only reset_password_token tokens are accepted, so a
                                    // change-email or access token with valid claims is still
                                    // refused with TOKEN_INVALID.
                                    if (tokenTypeClaimValue == JWTTokenTypes.reset_password_token.ToString())
                                    {
                                        string? idClaimValue = jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Id.ToString())).Value;
                                        // A blank id becomes Guid.Empty and is refused below. A
                                        // non-GUID value makes Guid.Parse throw, which the general
                                        // catch turns into a GENERIC result.
                                        Guid userId = string.IsNullOrWhiteSpace(idClaimValue) ? Guid.Empty : Guid.Parse(idClaimValue);
                                        if (userId != Guid.Empty)
                                        {
                                            string? jti = jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Jti.ToString())).Value;
                                            if (!string.IsNullOrWhiteSpace(jti))
                                            {
                                                // These three conditions identify the single issued
                                                // token record. The same list is reused for the
                                                // delete below, so exactly the records that
                                                // authorised this reset are removed and the token
                                                // cannot be used again.
                                                List<DatabaseQuerySearchItem> searchParams =
                                                [
                                                    new() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId },
                                                    new() { Name = "Token", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = jti },
                                                    new() { Name = "TokenType", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = TalteRexTokenTypesConstant.ResetPasswordToken },
                                                ];
                                                APIResult oldTokenCheckResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", searchParams);
                                                // A failed lookup or null data returns OLD_TOKEN. A
                                                // successful lookup with an empty list skips the
                                                // inner block and ends with TOKEN_INVALID instead.
                                                if (oldTokenCheckResult.Success && oldTokenCheckResult.Data != null)
                                                {
                                                    List<Dictionary<string, object?>>? oldTokenCheckResultData = oldTokenCheckResult.Data as List<Dictionary<string, object?>>;
                                                    if (oldTokenCheckResultData != null && oldTokenCheckResultData.Count > 0)
                                                    {
                                                        // The password is changed only after the stored
                                                        // token record has been found.
                                                        APIResult? updatePasswordResult = await ChangePasswordAsync(userId, password);
                                                        if (updatePasswordResult != null && updatePasswordResult.Success)
                                                        {
                                                            TalteRexComponentActionRequest deleteRequest = new()
                                                            {
                                                                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                                                                Data = new DeleteRecordsByConditionsModel
                                                                {
                                                                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                                                                    Parameters = searchParams
                                                                }
                                                            };
                                                            // The delete result is not inspected; success is
                                                            // returned once the password change has succeeded.
                                                            _ = await _componentContext.Actions.RunAction(deleteRequest);

                                                            // Log successful reset
                                                            await RecordAuthEventAsync("PASSWORD_RESET_COMPLETED", true, userId, null, context);

                                                            return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).PASSWORD_RESET_SUCCESS.GetAPIResult();
                                                        }
                                                        // A failed result from ChangePasswordAsync is passed
                                                        // back unchanged so its own error code reaches the
                                                        // caller. Only a null result is replaced by
                                                        // PASSWORD_RESET_FAILED.
                                                        return updatePasswordResult ?? AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_RESET_FAILED.GetAPIResult();
                                                    }
                                                }
                                                else
                                                {
                                                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).OLD_TOKEN.GetAPIResult();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Reached when any claim, type, id, jti or record check above did not hold.
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).TOKEN_INVALID.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                // Domain exceptions carry their own API result and are returned without logging.
                return ex.GetAPIResult();
            }
            catch (Exception e)
            {
                // Any other exception is logged and reported as GENERIC with the exception
                // message.
                _logger.LogError(e, e.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Applies an email change from a change-email JWT. It follows the same claim and
        /// token-record checks as ResetPassword, then also confirms the user exists and the new
        /// address is not held by someone else.
        /// </summary>
        public async Task<APIResult> ResetEmail(string token)
        {
            try
            {
                _ = _contextAccessor.HttpContext;

                if (token == null || !JWT.IsJWTValid(token, _componentContext))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).TOKEN_INVALID.GetAPIResult();
                }
                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                // The new address comes from the token's email claim. This read happens before the
                // expiry check, so a token without an email claim makes First throw, and the
                // general catch reports GENERIC.
                string email = jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Email.ToString())).Value;

                if (JWT.IsJWTExpired(token))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).TOKEN_EXPIRED.GetAPIResult();
                }

                if (jwtToken != null && jwtToken.Claims != null)
                {
                    if (jwtToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.Id.ToString())))
                    {
                        if (jwtToken.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])))
                        {
                            if (jwtToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.Jti.ToString())))
                            {
                                string? tokenTypeClaimValue = jwtToken.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])).Value;
                                if (!string.IsNullOrWhiteSpace(tokenTypeClaimValue))
                                {
                                    // Only change_email_token tokens pass. Any other type falls
                                    // through to TOKEN_INVALID.
                                    if (tokenTypeClaimValue == JWTTokenTypes.change_email_token.ToString())
                                    {
                                        string? idClaimValue = jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Id.ToString())).Value;
                                        Guid userId = string.IsNullOrWhiteSpace(idClaimValue) ? Guid.Empty : Guid.Parse(idClaimValue);
                                        if (userId != Guid.Empty)
                                        {
                                            string? jti = jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Jti.ToString())).Value;
                                            if (!string.IsNullOrWhiteSpace(jti))
                                            {
                                                // The same user/jti/type conditions locate the
                                                // issued record and are reused to delete it after
                                                // the update.
                                                List<DatabaseQuerySearchItem> searchParams = [
                                                    new() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId },
                                                    new() { Name = "Token", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = jti },
                                                    new() { Name = "TokenType", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = TalteRexTokenTypesConstant.ChangeEmailToken },
                                                ];
                                                APIResult oldTokenCheckResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", searchParams);
                                                // As in ResetPassword, a failed lookup gives
                                                // OLD_TOKEN, while an empty successful lookup ends
                                                // with TOKEN_INVALID.
                                                if (oldTokenCheckResult.Success && oldTokenCheckResult.Data != null)
                                                {
                                                    List<Dictionary<string, object?>>? oldTokenCheckResultData = oldTokenCheckResult.Data as List<Dictionary<string, object?>>;
                                                    if (oldTokenCheckResultData != null && oldTokenCheckResultData.Count > 0)
                                                    {
                                                        // Check Id is valid or exists in system
                                                        var user = await GetUserFromDatabase(userId);
                                                        // The token may name a user id that no longer
                                                        // resolves; that case returns USER_NOT_FOUND before
                                                        // any email lookup.
                                                        if (user == null)
                                                        {
                                                            return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
                                                        }

                                                        List<DatabaseQuerySearchItem> userSearchCriteria =
                                                        [
                                                            new()
                                                            {
                                                                Name = "Email",
                                                                Condition = AttributeCondition.Equal,
                                                                Value = email,
                                                                CaseSensitive = false,
                                                            },
                                                        ];
                                                        // Looks up existing accounts with the new address,
                                                        // compared case-insensitively.
                                                        APIResult userResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", userSearchCriteria);
                                                        // NO_DATA_FOUND means the address is free and is not
                                                        // an error. Any other failed lookup is returned
                                                        // as-is.
                                                        if (!userResult.Success && userResult.ErrorCode != DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code)
                                                        {
                                                            return userResult;
                                                        }

                                                        List<Dictionary<string, object?>>? users = userResult.Data as List<Dictionary<string, object?>>;
                                                        if (users != null && users.Count >= 1)
                                                        {
                                                            // Only the first matching record is compared. A
                                                            // missing Id becomes Guid.Empty, which never equals
                                                            // the non-empty userId, so such a record is treated
                                                            // as another account holding the address.
                                                            Guid resultId = Guid.Parse(users[0]["Id"]?.ToString() ?? Guid.Empty.ToString());
                                                            // If the address already belongs to this same user,
                                                            // the update still proceeds.
                                                            if (resultId != userId)
                                                            {
                                                                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL.GetAPIResult("Email");
                                                            }
                                                        }

                                                        // Only the Email field is written, on the record
                                                        // whose Id equals the token's user id.
                                                        Dictionary<string, object?> updateData = new() { { nameof(Models.IdentityAuthenticationPluginUser.Email), email } };
                                                        List<DatabaseQuerySearchItem> updateParams = [new() { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId }];
                                                        TalteRexComponentActionRequest updateRequest = new()
                                                        {
                                                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordsByConditions,
                                                            Data = new UpdateRecordsByConditionsModel
                                                            {
                                                                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                                                                Parameters = updateParams,
                                                                Data = updateData,
                                                            }
                                                        };
                                                        APIResult updateResult = await _componentContext.Actions.RunAction(updateRequest);
                                                        if (updateResult != null && updateResult.Success)
                                                        {
                                                            TalteRexComponentActionRequest deleteRequest = new()
                                                            {
                                                                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                                                                Data = new DeleteRecordsByConditionsModel
                                                                {
                                                                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                                                                    Parameters = searchParams
                                                                }
                                                            };
                                                            // The token record is deleted only after a
                                                            // successful update, and the delete outcome is not
                                                            // checked before reporting EMAIL_RESET_SUCCESS.
                                                            _ = await _componentContext.Actions.RunAction(deleteRequest);

                                                            return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).EMAIL_RESET_SUCCESS.GetAPIResult();
                                                        }
                                                        // Reached when the update action returned null or a
                                                        // failed result.
                                                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_RESET_FAILED.GetAPIResult();
                                                    }
                                                }
                                                else
                                                {
                                                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).OLD_TOKEN.GetAPIResult();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Reached when any claim, type, id, jti or record check above did not hold.
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).TOKEN_INVALID.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Issues new tokens when the current session is close to expiry. Returns object so it can
        /// hand back either an APIResult or an MVC UnauthorizedResult.
        /// </summary>
        public async Task<object> RefreshToken(RefreshTokenModel parameters)
        {
            try
            {
                HttpContext? context = _contextAccessor?.HttpContext;
                // Accepts the model in serialized or direct form. The chain tries the deserialized
                // value, then the argument itself, then an empty model, so payload is never null.
                RefreshTokenModel payload = ActionHelper.DeserializeSingleValue<RefreshTokenModel>(parameters) ?? parameters ?? new RefreshTokenModel();
                string? accessToken = payload.AccessToken?.Trim();
                string? refreshTokenValue = payload.RefreshToken?.Trim();

                // A refresh token in the payload takes priority over cookies; the cookie path is
                // used only when the payload has none.
                if (!string.IsNullOrWhiteSpace(refreshTokenValue))
                {
                    // The access token is optional here. Without it the method goes straight to
                    // the refresh token's structural check.
                    if (!string.IsNullOrWhiteSpace(accessToken))
                    {
                        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                        // ReadJwtToken throws on a malformed string, and the general catch turns
                        // that into GENERIC.
                        var jwtToken = handler.ReadJwtToken(accessToken);
                        if (jwtToken != null && jwtToken.Claims != null)
                        {
                            if (!jwtToken.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])))
                            {
                                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ACCESS_TOKEN_NOT_VALID.GetAPIResult();
                            }

                            string tokenTypeClaimValue = jwtToken.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])).Value;

                            // Only an access_token type may be presented, so a reset or
                            // change-email token is refused with ACCESS_TOKEN_NOT_VALID.
                            if (tokenTypeClaimValue != JWTTokenTypes.access_token.ToString())
                            {
                                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ACCESS_TOKEN_NOT_VALID.GetAPIResult();
                            }
                        }

                        // If JWT.IsJWTLifetimeValid accepts the access token when given the
                        // argument 5, the method answers NO_NEED_TO_REFRESH and does not touch the
                        // refresh token.
                        if (JWT.IsJWTLifetimeValid(accessToken, 5))
                        {
                            return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).NO_NEED_TO_REFRESH.GetAPIResult();
                        }
                    }

                    // The payload path only checks the refresh token's structure here before
                    // passing the value on to UpdateTokens.
                    if (!IsRefreshTokenStructurallyValid(refreshTokenValue))
                    {
                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).REFRESH_TOKEN_NOT_VALID.GetAPIResult();
                    }

                    return await UpdateTokens(context, refreshTokenValue);
                }
                else if (context?.Request.Cookies != null && context.Request.Cookies.Count > 0)
                {
                    // Data is unboxed to Guid when present, and a null Data gives Guid.Empty,
                    // which skips the expiry check below.
                    APIResult userIdResult = GetUserId(context.User);
                    Guid userid = userIdResult.Data != null ? (Guid)userIdResult.Data : Guid.Empty;

                    string refreshTokenCookieValue = "";

                    // A missing refresh-token cookie is rejected before the expiry cookie is read.
                    if (!context.Request.Cookies.Keys.Contains(TalteRexCookie.RefreshToken.ToString()))
                    {
                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).REFRESH_TOKEN_NOT_VALID.GetAPIResult();
                    }

                    if (userid != Guid.Empty)
                    {
                        if (context.Request.Cookies.Keys.Contains(TalteRexCookie.AccessTokenExpiry.ToString()))
                        {
                            // The expiry cookie holds a tick count. A non-numeric value makes
                            // long.Parse throw and lands in the general catch.
                            DateTime refreshTokenTime = new(long.Parse(context.Request.Cookies[TalteRexCookie.AccessTokenExpiry.ToString()]!));
                            DateTime now = DateTime.UtcNow;
                            TimeSpan difference = refreshTokenTime - now;
                            // Refreshes only within five minutes of expiry. An expiry 10 minutes
                            // ahead gives 10 > 5 and returns NO_NEED_TO_REFRESH; one 3 minutes
                            // ahead, or already past, continues.
                            if (difference.TotalMinutes > 5)
                            {
                                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).NO_NEED_TO_REFRESH.GetAPIResult();
                            }
                        }
                    }

                    if (context != null)
                    {
                        if (context.Request.Cookies.Keys.Contains(TalteRexCookie.RefreshToken.ToString()))
                        {
                            refreshTokenCookieValue = context.Request.Cookies[TalteRexCookie.RefreshToken.ToString()]!;
                        }
                    }

                    // The cookie path uses IsRefreshTokenAccepted, not the structural check used
                    // for payload tokens.
                    if (string.IsNullOrWhiteSpace(refreshTokenCookieValue) || !IsRefreshTokenAccepted(refreshTokenCookieValue))
                    {
                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).REFRESH_TOKEN_NOT_VALID.GetAPIResult();
                    }

                    // Passes null instead of the cookie value, unlike the payload path, which
                    // passes the token it received.
                    return await UpdateTokens(context, null);
                }
                else
                {
                    // A request with no payload token and no cookies gets an MVC 401 result rather
                    // than an APIResult.
                    return new UnauthorizedResult();
                }
            }
            catch (TalteRexException ex)
            {
                // Domain exceptions are returned as their own API result.
                return ex.GetAPIResult();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                // Other exceptions are logged and reported as GENERIC with the message.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
            }
        }
    }
}
