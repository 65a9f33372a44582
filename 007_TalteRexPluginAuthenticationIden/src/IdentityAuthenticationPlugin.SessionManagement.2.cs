/*
 * Completes password resets and e-mail changes from signed tokens, and renews sign-in tokens, as
 * part of a partial authentication plugin class. ResetPassword and ResetEmail follow the same
 * path. Each checks the JWT, reads its id, token-type and jti claims, and confirms that a matching
 * row exists in the user tokens collection. It then applies the change and deletes those rows with
 * the same search conditions, so the token works only once. RefreshToken takes the refresh token
 * from the request body or from the Refresh_Token cookie, and both paths end in UpdateTokens. All
 * three turn a TalteRexException into its own result, and they log any other exception
 * before returning a generic error.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.CMS;
using TalteRex.Abstractions.Providers.Logging;
using TalteRex.Abstractions.Security;
using TalteRex.Plugin.Authentication.Identity.Services;
using TalteRex.Plugin.Authentication.Identity.Helpers.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Core.Data;
using TalteRex.Abstractions.Email;
using TalteRex.Abstractions.Platform.Common.Constants;
using TalteRex.Abstractions.Platform.Common.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Validates the new password before it looks at the token, so a weak or mismatched
        /// password gets a Password error even when the token is also bad. Only a successful
        /// update, followed by deleting the token rows, returns PASSWORD_RESET_SUCCESS.
        /// </summary>
        public async Task<APIResult> ResetPassword(ResetPasswordModel request)
        {
            try
            {
                // The null-forgiving operator assumes a request is in progress, and the context is
                // used only for the audit event after a successful reset.
                HttpContext httpContext = _contextAccessor.HttpContext!;

                // A password of seven characters is rejected and one of eight passes. A null
                // password is also rejected here, so the later checks can use it without a null
                // test.
                if (request.Password == null || request.Password.Length < 8)
                    return ErrorCodes.Get().Authentication().PASSWORD_TOO_SHORT.GetAPIResult("Password");

                if (request.Password != request.ConfirmPassword)
                    return ErrorCodes.Get().Authentication().PASSWORD_NOT_MATCHED.GetAPIResult("Password");

                // This check runs before any token work, so a breached password is refused even
                // when the token would have been accepted.
                if (await BreachedPasswordChecker.IsBreachedAsync(request.Password))
                    return ErrorCodes.Get().Authentication().BREACHED_PASSWORD.GetAPIResult("Password");

                // Null, empty and unverifiable tokens all produce the same TOKEN_INVALID result.
                if (request.Token == null || request.Token.Length == 0 || !JWT.IsJWTValid(request.Token, _componentContext))
                    return ErrorCodes.Get().Authentication().TOKEN_INVALID.GetAPIResult();

                string token = request.Token;
                string password = request.Password;

                // Expiry is tested only after the validity check, so a token that fails both
                // checks reports TOKEN_INVALID rather than TOKEN_EXPIRED.
                if (JWT.IsJWTExpired(request.Token))
                    return ErrorCodes.Get().Authentication().TOKEN_EXPIRED.GetAPIResult();

                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                // ReadJwtToken only decodes the token. Trust comes from the IsJWTValid check above
                // and from the database lookup below.
                JwtSecurityToken? jwtToken = tokenHandler.ReadJwtToken(token);

                if (jwtToken?.Claims != null)
                {
                    // Claim types are matched with Contains, so any claim type that contains the
                    // key counts as a match. These three Any checks make sure the First calls
                    // below cannot throw for a missing claim.
                    if (jwtToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.Id.ToString())) &&
                    jwtToken.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])) &&
                    jwtToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.Token.ToString())))
                    {
                        /// Check if the token is Reset password token
                        string? tokenType = jwtToken.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])).Value;

                        // An email-change token or an access token fails this comparison and falls
                        // through to TOKEN_INVALID, even if it was correctly signed.
                        if (!string.IsNullOrWhiteSpace(tokenType) && tokenType == JWTTokenTypes.PasswordResetToken.ToString())
                        {
                            string? idString = jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Id.ToString())).Value;
                            // An empty or whitespace id becomes Guid.Empty and is rejected by the
                            // next check. A non-empty id that is not a valid Guid makes Guid.Parse
                            // throw, and the general catch turns that into GENERIC.
                            Guid userId = string.IsNullOrWhiteSpace(idString) ? Guid.Empty : Guid.Parse(idString);

                            if (userId != Guid.Empty)
                            {
                                string? jti = jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Token.ToString())).Value;

                                if (!string.IsNullOrWhiteSpace(jti))
                                {
                                    /// Search for the jti (Token identifier) in the users tokens
                                    /// this to make sure that the token has been issued by the workspace
                                    List<DatabaseQuerySearchItem> searchParams = new()
                                        {
                                            new DatabaseQuerySearchItem { Name = UserRoleName, Condition = AttributeCondition.Equals, Value = userId , CaseSensitive=false},
                                            new DatabaseQuerySearchItem { Name = "Token", Condition = AttributeCondition.Equals,Value = jti,CaseSensitive=false },
                                            new DatabaseQuerySearchItem { Name = "TokenType", Condition = AttributeCondition.Equals,Value = TalteRexTokenTypesConstant.ResetPasswordToken,CaseSensitive=false },
                                        };
                                    // The three conditions tie the jti to this user and to the
                                    // reset-password type. A stored email-change token with the
                                    // same jti therefore does not match, and neither does one that
                                    // belongs to another user.
                                    APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", searchParams);

                                    // A failed query or a null Data goes to OLD_TOKEN. A
                                    // successful query that returns an empty list, or data that is
                                    // not a list, falls through to TOKEN_INVALID.
                                    if (result.Success && result.Data != null)
                                    {
                                        if (result.Data is List<Dictionary<string, object?>> resultList && resultList.Count > 0)
                                        {
                                            // The password is changed before the token rows are
                                            // deleted. If the update fails, the token stays in the
                                            // database and can be used again.
                                            APIResult? setPasswordResult = await SetUserPasswordAsync(userId, password);

                                            if (setPasswordResult != null && setPasswordResult.Success)
                                            {
                                                // This reuses the exact search conditions from the
                                                // lookup, so the delete removes only the rows that
                                                // authorised this reset.
                                                TalteRexComponentActionRequest request1 = new()
                                                {
                                                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                                                    Data = new DeleteRecordsByConditionsModel
                                                    {
                                                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                                                        Parameters = searchParams
                                                    }
                                                };
                                                // The outcome of the delete does not change the
                                                // success response returned below.
                                                await _componentContext.Actions.RunAction(request1);
                                                // The audit event is recorded only on the success
                                                // path. Failures in this method record nothing.
                                                await RecordAuthEventAsync("PASSWORD_RESET_COMPLETED", true, userId, null, httpContext);
                                                return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).PASSWORD_RESET_SUCCESS.GetAPIResult();
                                            }

                                            // The failed result from SetUserPasswordAsync is
                                            // passed through to the caller as it is.
                                            // PASSWORD_RESET_FAILED is used only when that call
                                            // returned null.
                                            return setPasswordResult ?? ErrorCodes.Get().Authentication().PASSWORD_RESET_FAILED.GetAPIResult();
                                        }
                                    }
                                    else
                                    {
                                        return ErrorCodes.Get().Authentication().OLD_TOKEN.GetAPIResult();
                                    }
                                }
                            }
                        }
                    }
                }

                // This is reached when any claim check fails, for example a wrong token type, an
                // empty user id or an empty jti.
                return ErrorCodes.Get().Authentication().TOKEN_INVALID.GetAPIResult();
            }
            catch(TalteRexException exc)
            {
                // These exceptions carry their own coded result, and it is returned without
                // logging.
                return exc.GetAPIResult();
            }
            catch (Exception exc)
            {
                // Any other exception is logged with its stack trace, and its message goes back to
                // the caller inside the GENERIC result.
                _logger.LogError(exc, exc.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
            }
        }

        /// <summary>
        /// Applies the e-mail address carried in the token's Email claim to the user named by its
        /// id claim. It does this only if a stored change-email token matches and no other account
        /// already holds that address.
        /// </summary>
        public async Task<APIResult> ResetEmail(string token)
        {
            try
            {
                // The context is fetched and then discarded, so nothing in this method uses it.
                _ = _contextAccessor.HttpContext!;

                // Unlike ResetPassword, there is no explicit empty-string test, so an empty token
                // is left to IsJWTValid.
                if (token == null || !JWT.IsJWTValid(token, _componentContext))
                    return ErrorCodes.Get().Authentication().TOKEN_INVALID.GetAPIResult();

                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                JwtSecurityToken jwtToken = tokenHandler.ReadJwtToken(token);

                // The Email claim is read before the expiry and claim-presence checks. When it is
                // missing, First throws InvalidOperationException, and the general catch returns
                // GENERIC rather than TOKEN_INVALID.
                string email = jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Email.ToString())).Value;

                if (JWT.IsJWTExpired(token))
                    return ErrorCodes.Get().Authentication().TOKEN_EXPIRED.GetAPIResult();

                if (jwtToken?.Claims != null)
                {
                    if (jwtToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.Id.ToString())) &&
                    jwtToken.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])) &&
                    jwtToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.Token.ToString())))
                    {
                        /// Check if the token is Reset Email token
                        string? tokenType = jwtToken.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])).Value;

                        // Only tokens whose type claim equals EmailResetToken continue past this
                        // point. Every other token type falls through to TOKEN_INVALID.
                        if (!string.IsNullOrWhiteSpace(tokenType) && tokenType == JWTTokenTypes.EmailResetToken.ToString())
                        {
                            string? idString = jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Id.ToString())).Value;
                            // This follows the same rule as in ResetPassword: blank ids become
                            // Guid.Empty and are rejected, while malformed ids throw and produce
                            // GENERIC.
                            Guid userId = string.IsNullOrWhiteSpace(idString) ? Guid.Empty : Guid.Parse(idString);

                            if (userId != Guid.Empty)
                            {
                                string? jti = jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Token.ToString())).Value;

                                if (!string.IsNullOrWhiteSpace(jti))
                                {
                                    /// Search for the jti (Token identifier) in the users tokens
                                    /// this to make sure that the token has been issued by the workspace
                                    List<DatabaseQuerySearchItem> searchParams = new()
                                    {
                                        new DatabaseQuerySearchItem { Name = UserRoleName, Condition = AttributeCondition.Equals, Value = userId, CaseSensitive=false },
                                        new DatabaseQuerySearchItem { Name = "Token", Condition = AttributeCondition.Equals,Value = jti,CaseSensitive=false },
                                        new DatabaseQuerySearchItem { Name = "TokenType", Condition = AttributeCondition.Equals,Value = TalteRexTokenTypesConstant.ChangeEmailToken,CaseSensitive=false },
                                    };
                                    // The lookup here uses the ChangeEmailToken type, so a
                                    // password reset token cannot be used for this change.
                                    APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", searchParams);

                                    if (result.Success && result.Data != null)
                                    {
                                        if (result.Data is List<Dictionary<string, object?>> resultList && resultList.Count > 0)
                                        {
                                            // This check stops the change when the token row
                                            // outlives its user. In that case the method returns
                                            // USER_NOT_FOUND and leaves the token row in place.
                                            var userFromDb = await GetUserFromDatabase(userId);

                                            if (userFromDb == null)
                                            {
                                                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
                                            }

                                            /// Check if the email already exist in the databse
                                            List<DatabaseQuerySearchItem> searchParams1 = new()
                                            {
                                                new DatabaseQuerySearchItem { Name = "Email", Condition = AttributeCondition.Equals, Value = email, CaseSensitive=false }
                                            };
                                            // The address is searched with CaseSensitive set to
                                            // false. An existing address that differs only in
                                            // letter case is therefore seen as a conflict.
                                            APIResult result1 = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", searchParams1);

                                            // NO_DATA_FOUND means the address is free and
                                            // processing continues. Any other failed lookup is
                                            // returned to the caller unchanged.
                                            if (!result1.Success && result1.ErrorCode != DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code)
                                            {
                                                return result1;
                                            }

                                            List<Dictionary<string, object?>>? resultList1 = result1.Data as List<Dictionary<string, object?>>;
                                            // Only the first matching row is compared. If that row
                                            // is the user's own account, the update still runs and
                                            // writes the same address again.
                                            if (resultList1?.Count >= 1)
                                            {
                                                /// If the email belongs to another user, it cannot be taken
                                                if (Guid.Parse((resultList1[0]["Id"] ?? Guid.Empty).ToString()!) != userId)
                                                {
                                                    // A row whose Id is null is compared as Guid.Empty.
                                                    // Because userId is never empty at this point, that
                                                    // row counts as another account and blocks the
                                                    // change.
                                                    return ErrorCodes.Get().Authentication().ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL.GetAPIResult("Email");
                                                }
                                            }
                                            Dictionary<string, object?> updateObject = new()
                                            {
                                                { "Email", email }
                                            };
                                            /// Update the email 
                                            List<DatabaseQuerySearchItem> parameters = new()
                                            {
                                                new DatabaseQuerySearchItem { Name = "Id", Condition = AttributeCondition.Equals ,Value= userId,CaseSensitive=false},
                                            };
                                            // The update selects the account by Id alone and sets
                                            // only its Email column.
                                            TalteRexComponentActionRequest actionRequest = new()
                                            {
                                                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordsByConditions,
                                                Data = new UpdateRecordsByConditionsModel
                                                {
                                                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                                                    Parameters = parameters,
                                                    Data = updateObject
                                                }
                                            };
                                            APIResult? updateResult = await _componentContext.Actions.RunAction(actionRequest);
                                            // A null result is treated the same as a failure and
                                            // leads to EMAIL_RESET_FAILED.
                                            if (updateResult is not null && updateResult.Success)
                                            {
                                                // The token rows are deleted only after the e-mail
                                                // update succeeds. This reuses the first lookup's
                                                // conditions, so only this change-email token is
                                                // removed.
                                                TalteRexComponentActionRequest request = new()
                                                {
                                                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                                                    Data = new DeleteRecordsByConditionsModel
                                                    {
                                                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                                                        Parameters = searchParams
                                                    }
                                                };
                                                // Whether or not this delete succeeds, the method
                                                // still returns EMAIL_RESET_SUCCESS.
                                                await _componentContext.Actions.RunAction(request);
                                                return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).EMAIL_RESET_SUCCESS.GetAPIResult();
                                            }
                                            return ErrorCodes.Get().Authentication().EMAIL_RESET_FAILED.GetAPIResult();
                                        }
                                    }
                                    else
                                    {
                                        // This is reached when the token lookup fails or returns
                                        // null Data. As in ResetPassword, an empty successful
                                        // result falls through to TOKEN_INVALID instead.
                                        return ErrorCodes.Get().Authentication().OLD_TOKEN.GetAPIResult();
                                    }
                                }
                            }
                        }
                    }
                }

                return ErrorCodes.Get().Authentication().TOKEN_INVALID.GetAPIResult();
            }
            catch(TalteRexException exc)
            {
                // The exception's own coded result is returned without logging, the same as in
                // ResetPassword.
                return exc.GetAPIResult();
            }
            catch (Exception exc)
            {
                // Unexpected exceptions are logged, and their message is returned inside GENERIC.
                // These include a missing Email claim, a malformed id and a database failure.
                _logger.LogError(exc, exc.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
            }
        }

        /// <summary>
        /// The return type is object because one path returns an MVC UnauthorizedResult while every
        /// other path returns an APIResult.
        /// </summary>
        public async Task<object> RefreshToken(RefreshTokenModel parameters)
        {
            try
            {
                // With the null-conditional access, context is null when the accessor is missing.
                // The body-token path still passes that null context to UpdateTokens.
                HttpContext context = _contextAccessor?.HttpContext!;
                // The incoming value may arrive in a raw serialised form, so it is converted
                // first. If that gives null, the original object is used, and if that is also
                // null, an empty model is used, so body is never null.
                RefreshTokenModel body = (TalteRex.Abstractions.Core.ActionHelper.DeserializeSingleValue<RefreshTokenModel>(parameters) ?? parameters ?? new RefreshTokenModel());
                // Trimming means a token that is only whitespace counts as absent in the checks
                // below.
                string? accessToken = body.AccessToken?.Trim();  /// Read from incoming request  
                string? refreshToken = body.RefreshToken?.Trim(); /// Read from local storeage

                // A refresh token in the body takes priority. The cookie path is used only when
                // the body has none.
                if (!string.IsNullOrWhiteSpace(refreshToken))
                {
                    /// If there is an acccess token then check its validity and lifetime 
                    if (!string.IsNullOrWhiteSpace(accessToken))
                    {
                        JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                        // ReadJwtToken throws on a string that is not a well-formed JWT. The
                        // general catch then returns GENERIC rather than ACCESS_TOKEN_NOT_VALID.
                        JwtSecurityToken? jwtToken = tokenHandler.ReadJwtToken(accessToken);
                        /// If the type of the token is Access token
                        if (jwtToken?.Claims != null)
                        {
                            // An access token without a type claim is refused outright, the same
                            // as one whose type is wrong.
                            if (jwtToken.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])))
                            {
                                // This rejects a refresh token or a reset token sent in place of
                                // the access token.
                                if (jwtToken.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType])).Value != JWTTokenTypes.AccessToken.ToString())
                                {
                                    return ErrorCodes.Get().Authentication().ACCESS_TOKEN_NOT_VALID.GetAPIResult();
                                }
                            }
                            else
                            {
                                return ErrorCodes.Get().Authentication().ACCESS_TOKEN_NOT_VALID.GetAPIResult();
                            }
                        }

                        // While the helper still reports the access token's lifetime as valid when
                        // called with 5, the method refuses to issue new tokens.
                        if (JWT.IsJWTLifetimeValid(accessToken, 5))
                        {
                            return ErrorCodes.Get().Authentication().NO_NEED_TO_REFRESH.GetAPIResult();
                        }
                    }

                    /// If the refresh token is coming from the incoming requesting then there is no need to check the 
                    /// refresh token from cookies
                    if (!IsRefreshTokenStructurallyValid(refreshToken))
                    {
                        // On the body path, the refresh token only gets a structural check here,
                        // and UpdateTokens receives it directly.
                        return ErrorCodes.Get().Authentication().REFRESH_TOKEN_NOT_VALID.GetAPIResult();
                    }
                    return await UpdateTokens(context, refreshToken);
                }

                else if (context != null && context.Request.Cookies != null && context.Request.Cookies.Count > 0)
                {
                    /// Get the logged in user from the request header 
                    APIResult userApiResult = GetUserId(context.User);

                    // GetUserId reads the signed-in principal from context.User. Data is unboxed
                    // to Guid, so a non-Guid value would throw and become GENERIC, while null Data
                    // means the user is treated as not signed in.
                    Guid userId = userApiResult.Data != null ? (Guid)userApiResult.Data : Guid.Empty;

                    /// If the refresh token is coming from the cookies then we have to check the
                    /// refresh token in cookies first
                    string refreshTokenFromCookies = string.Empty;
                    // Without a Refresh_Token cookie there is nothing to renew, so the request
                    // fails even if other cookies are present.
                    if (!context.Request.Cookies.Keys.Contains(TalteRexCookie.Refresh_Token.ToString()))
                    {
                        return ErrorCodes.Get().Authentication().REFRESH_TOKEN_NOT_VALID.GetAPIResult();
                    }

                    /// If user is not logged in then no need for any further checks 
                    if (userId != Guid.Empty)
                    {
                        // The expiry window is checked only for a signed-in user who also has the
                        // expiry cookie. Anyone else goes straight to the acceptance check.
                        if (context.Request.Cookies.Keys.Contains(TalteRexCookie.Refresh_Token_Expiry.ToString()))
                        {
                            // The cookie value is read as a tick count. A value that is not a
                            // number makes long.Parse throw, and the method returns GENERIC.
                            DateTime refreshTokenExpiry = new DateTime(long.Parse(context.Request.Cookies[TalteRexCookie.Refresh_Token_Expiry.ToString()]!));
                            DateTime issueTime = DateTime.UtcNow;
                            // For example, if the expiry is 10 minutes away, 10 is greater than 5
                            // and no refresh happens. If it is 3 minutes away, the method goes on
                            // to renew the tokens.
                            if ((refreshTokenExpiry - issueTime).TotalMinutes > 5) /// No refresh while more than 5 minutes of the refresh token lifetime are left
                            {
                                return ErrorCodes.Get().Authentication().NO_NEED_TO_REFRESH.GetAPIResult();
                            }
                        }
                    }

                    // This check always passes here, because the cookie branch is entered only
                    // with a non-null context.
                    if (context != null)
                    {
                        if (context.Request.Cookies.Keys.Contains(TalteRexCookie.Refresh_Token.ToString()))
                        {
                            // This cookie key was confirmed above, so the indexer returns the
                            // stored value.
                            refreshTokenFromCookies = context.Request.Cookies[TalteRexCookie.Refresh_Token.ToString()]!;
                        }
                    }

                    // An empty cookie value is rejected before IsRefreshTokenAccepted is called.
                    if (string.IsNullOrWhiteSpace(refreshTokenFromCookies) || !IsRefreshTokenAccepted(refreshTokenFromCookies))
                    {
                        return ErrorCodes.Get().Authentication().REFRESH_TOKEN_NOT_VALID.GetAPIResult();
                    }
                    // UpdateTokens is passed null rather than the cookie value. Here the cookie is
                    // used only for the acceptance check above.
                    return await UpdateTokens(context, null);
                }
                else
                {
                    // This is reached when there is no body refresh token and the request has no
                    // cookies at all.
                    return new Microsoft.AspNetCore.Mvc.UnauthorizedResult();
                }
            }
            catch(TalteRexException exc)
            {
                return exc.GetAPIResult();
            }
            catch (Exception exc)
            {
                // The exception is logged, and its message is returned inside GENERIC instead of
                // the UnauthorizedResult.
                _logger.LogError(exc, exc.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exc.Message);
            }
        }
    }
}
