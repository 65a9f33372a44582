/*
 * Issues OAuth2 token responses whose access tokens are each tied to a row in
 * OBROVIK_PROVIDER_OAUTH2_SESSIONS. It also reads refresh tokens back, answers userinfo requests
 * and logs users out. GenerateResponseDictionary, and GenerateResponseURL when it issues an access
 * token, create that row through IssueRefreshTokenGrant (offline_access) or
 * IssueAccessTokenSession, both of which go through InsertOAuthSessionRecord. The new sid is then
 * put into the access token. TryParseRefreshToken recovers the user, sid, scopes and client from a
 * refresh JWT, and SessionExistsInDatabase and DeleteRefreshTokenRecord find or remove the
 * matching row by user and sid. Logout resolves the user and sid from the request, expires the
 * cookies and deletes one session or all of the user's sessions.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Extensions;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Cache;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.OAuth2.OAuthLink;

public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
{
    /// <summary>
    /// Checks the signature and expiry before reading any claim, then requires the type claim to
    /// equal REFRESH_TOKEN, so access and id tokens are refused. The session row is not consulted
    /// here; SessionExistsInDatabase does that separately.
    /// </summary>
    private bool TryParseRefreshToken(string refreshToken, out Guid userId, out Guid sid, out string scopes, out string clientId)
    {
        // The outputs are cleared first, so every false return leaves them empty.
        userId = Guid.Empty;
        sid = Guid.Empty;
        scopes = "";
        clientId = "";

        if (!OAuth2JWTHelper.IsJWTValid(refreshToken, _componentContext) || OAuth2JWTHelper.IsJWTExpired(refreshToken))
        {
            return false;
        }

        var handler = new JwtSecurityTokenHandler();
        var jwtToken = handler.ReadJwtToken(refreshToken);
        if (jwtToken?.Claims == null)
        {
            return false;
        }

        // The claim type is matched with a case-insensitive Contains, so the first claim whose
        // type includes the key text is used.
        var tokenType = jwtToken.Claims.FirstOrDefault(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType], StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        if (!string.Equals(tokenType, JWTTokenTypes.REFRESH_TOKEN.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var userIdStr = jwtToken.Claims.FirstOrDefault(c => c.Type.Contains(JWTClaimTypes.UserId.ToString(), StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        // The OrdinalIgnoreCase comparison against "Sid" already covers "sid". It reads the claim
        // that BuildRefreshTokenJwt writes.
        var sidStr = jwtToken.Claims.FirstOrDefault(c => string.Equals(c.Type, "Sid", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Type, "sid", StringComparison.OrdinalIgnoreCase))?.Value ?? "";

        // Both values must parse as GUIDs before the scope and client claims are read; a failed
        // TryParse leaves the output as Guid.Empty.
        if (!Guid.TryParse(userIdStr, out userId) || !Guid.TryParse(sidStr, out sid))
        {
            return false;
        }

        scopes = jwtToken.Claims.FirstOrDefault(c => string.Equals(c.Type, "Scope", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Type, "scope", StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        // The client comes from "Azp" or "client_id". It stays empty when the token was built with
        // a blank client id, because BuildRefreshTokenJwt then omits Azp.
        clientId = jwtToken.Claims.FirstOrDefault(c => string.Equals(c.Type, "Azp", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Type, "client_id", StringComparison.OrdinalIgnoreCase))?.Value ?? "";

        // A claim that parses to Guid.Empty still yields false here.
        return userId != Guid.Empty && sid != Guid.Empty;
    }

    /// <summary>
    /// Returns true only when the query succeeds and returns at least one row matching both the
    /// user and the sid. ExpiresAt is not part of the search.
    /// </summary>
    private async Task<bool> SessionExistsInDatabase(Guid userId, Guid sid)
    {
        var searchParams = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "User",
                CaseSensitive = false,
                Condition = AttributeCondition.IsEqualTo,
                Value = userId
            },
            new()
            {
                Name = "SessionId",
                CaseSensitive = false,
                Condition = AttributeCondition.IsEqualTo,
                Value = sid
            }
        };

        var result = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SESSIONS", searchParams, null);
        // Data of any other shape is treated as zero rows.
        var records = result.Data as List<Dictionary<string, dynamic>>;
        return result.Success && (records?.Count ?? 0) > 0;
    }

    /// <summary>
    /// Removes every row matching both the user and the sid. The delete result is not read, so a
    /// missing row passes silently.
    /// </summary>
    private async Task DeleteRefreshTokenRecord(Guid userId, Guid sid)
    {
        var searchParams = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "User",
                CaseSensitive = false,
                Condition = AttributeCondition.IsEqualTo,
                Value = userId
            },
            new()
            {
                Name = "SessionId",
                CaseSensitive = false,
                Condition = AttributeCondition.IsEqualTo,
                Value = sid
            }
        };

        await DeleteRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SESSIONS", searchParams, null);
    }

    public async Task<APIResult> GetUserInfo()
    {
        try
        {
            // The tier check runs first, and a failing result is returned unchanged.
            var tierCheck = await CheckOAuth2Tier(null, null);
            if (!tierCheck.Success)
            {
                return tierCheck;
            }

            var httpContext = _httpContextAccessor?.HttpContext;
            var authHeader = httpContext?.Request.Headers["Authorization"].FirstOrDefault();

            // The prefix check here is case-sensitive, so "bearer abc" is rejected with
            // DATA_NOT_VALID.
            if (string.IsNullOrWhiteSpace(authHeader) || !authHeader.StartsWith("Bearer "))
            {
                return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Missing or invalid Authorization header");
            }

            var token = authHeader.Substring("Bearer ".Length).Trim();

            // A token that fails verification produces an invalid_token error object, but it is
            // returned under the DATA_LOADED_SUCCESSFULLY code. Callers must therefore inspect the
            // data rather than the code.
            var verifyResult = await VerifyJWTToken(token);
            if (!verifyResult.Success)
            {
                var invalidToken = new OAuth2Error
                {
                    error = "invalid_token",
                    error_description = "Access token is expired, disabled, or deleted, or the user has globally signed out."
                };
                return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(invalidToken);
            }

            // Extract scopes directly from the token fast, instead of opening the DB for the Session
            var scopes = OAuth2JWTHelper.GetScopesFromToken(token);
            // A Guid.Empty user id skips the lookup and falls through to the same invalid_token
            // payload at the end.
            var userId = OAuth2JWTHelper.GetUserIdFromToken(token);

            if (userId != Guid.Empty)
            {
                var conditions = new List<DatabaseQuerySearchItem>()
                {
                    new()
                    {
                        Name = "Id",
                        CaseSensitive = false,
                        Condition = AttributeCondition.IsEqualTo,
                        Value = userId,
                    },
                };

                var apiResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", conditions, null);
                // Data that is not a row list becomes an empty list, which leads to the
                // invalid_token payload.
                var result = apiResult.Data as List<Dictionary<string, dynamic>> ?? new List<Dictionary<string, dynamic>>();

                // sub and scope go into every successful response. The other fields are added only
                // for scopes that ask for them.
                var userInfo = new Dictionary<string, object>
                {
                    { "sub", userId },
                    { "scope", string.Join(" ", scopes) }
                };

                // Only the first matching row is read. With no row, the method falls through to
                // the invalid_token payload.
                if (result?.Count > 0)
                {
                    if (scopes.Contains("email"))
                    {
                        // The row indexer throws when a column is absent. The catch below then
                        // turns that into DATA_NOT_VALID carrying the exception message.
                        userInfo.Add("email", result[0]["Email"]);
                        userInfo.Add("email_verified", result[0]["EmailVerified"]);
                    }

                    // Either "profile" or "name" unlocks both the full name and the username.
                    if (scopes.Contains("profile") || scopes.Contains("name"))
                    {
                        userInfo.Add("name", result[0]["Fullname"]);
                        userInfo.Add("username", result[0]["Username"]);
                    }

                    if (scopes.Contains("address"))
                    {
                        userInfo.Add("address", result[0]["Address"]);
                    }

                    if (scopes.Contains("phone"))
                    {
                        userInfo.Add("phone_number", result[0]["Phone"]);
                    }

                    if (scopes.Contains("roles"))
                    {
                        // The role names come from a separate lookup, made only when "roles" is
                        // requested.
                        userInfo.Add("roles", await GetUserRoleNames(userId));
                    }

                    if (scopes.Contains("is_root"))
                    {
                        userInfo.Add("is_root", _componentContext.Environment.IsRoot(userId));
                    }

                    if (scopes.Contains("is_verified"))
                    {
                        // GetValueOrDefault yields null for a missing column, which becomes false.
                        // A stored bool is used as is, the string "True" parses to true, and any
                        // other text gives false.
                        var emailVerifiedValue = result[0].GetValueOrDefault("EmailVerified");
                        var isVerified = emailVerifiedValue is bool verifiedBool
                            ? verifiedBool
                            : bool.TryParse(emailVerifiedValue?.ToString(), out var parsedVerified) && parsedVerified;
                        userInfo.Add("is_verified", isVerified);
                    }

                    return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(userInfo);
                }
            }

            var data = new OAuth2Error
            {
                error = "invalid_token",
                error_description = "Access token is expired, disabled, or deleted, or the user has globally signed out."
            };

            return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(data);
        }
        catch (Exception ex)
        {
            // Any exception, including a missing column above, is reported as DATA_NOT_VALID with
            // its message.
            return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(ex.Message);
        }
    }

    public async Task<Dictionary<string, dynamic>> GenerateResponseDictionary(OAuth2TokenRequest parameters, OAuth2CodeConfig codeConfig)
    {
        var response = new Dictionary<string, dynamic>();

        Guid sid;
        if (HasScope(codeConfig.Scopes, "offline_access"))
        {
            // With offline_access, a 7-day session row and a refresh JWT are issued. The access
            // token below reuses that same sid.
            var (refreshToken, issuedSid) = await IssueRefreshTokenGrant(codeConfig.UserID, codeConfig.Scopes ?? "", codeConfig.ClientID);
            sid = issuedSid;

            response.Add(JWTTokenTypes.REFRESH_TOKEN.ToString(), refreshToken);
        }
        else
        {
            // Without offline_access, the session row gets the one-hour expiry and no refresh
            // token is issued.
            sid = await IssueAccessTokenSession(codeConfig.UserID, codeConfig.ClientID, codeConfig.Scopes);
        }

        var access_token = OAuth2JWTHelper.GenerateAccessToken(codeConfig.UserID, codeConfig.Scopes, sid, _componentContext);
        // The id token is always generated, even when the response type leaves it out of the
        // response.
        var id_token = await GenerateIDToken(codeConfig.UserID, codeConfig.ClientID, codeConfig.Scopes ?? "", _componentContext);

        // Response types are matched as substrings, so "token" also matches "id_token". The
        // ContainsKey guards stop a second Add from throwing. For "code id_token" with openid in
        // the scopes, the code branch adds both tokens and the later branches skip.
        if (codeConfig.ResponseType.ToLower().Contains("code"))
        {
            if (codeConfig.Scopes.ToLower().Contains("openid"))
            {
                response.Add(JWTTokenTypes.ACCESS_TOKEN.ToString(), access_token);
                response.Add(JWTTokenTypes.ID_TOKEN.ToString(), id_token);
            }
            else
            {
                response.Add(JWTTokenTypes.ACCESS_TOKEN.ToString(), access_token);
            }
        }

        if (codeConfig.ResponseType.ToLower().Contains("token"))
        {
            if (!response.ContainsKey(JWTTokenTypes.ACCESS_TOKEN.ToString()))
            {
                response.Add(JWTTokenTypes.ACCESS_TOKEN.ToString(), access_token);
            }
        }

        if (codeConfig.ResponseType.ToLower().Contains("id_token"))
        {
            if (!response.ContainsKey(JWTTokenTypes.ID_TOKEN.ToString())) response.Add(JWTTokenTypes.ID_TOKEN.ToString(), id_token);
        }

        if (!string.IsNullOrWhiteSpace(parameters.state))
        {
            response.Add("state", parameters.state);
        }

        // expires_in is a fixed 3599 seconds and is not read from the generated token.
        response.Add("expires_in", 3599);
        response.Add("token_type", "Bearer");
        // The scope field echoes codeConfig.Scopes unchanged.
        response.Add("scope", codeConfig.Scopes);

        return response;
    }

    private async Task<Guid> IssueAccessTokenSession(Guid userId, string? clientId = null, string? scopes = null)
    {
        // A fresh random sid is created per grant, so each session row can be deleted on its own.
        var sid = Guid.NewGuid();
        await InsertOAuthSessionRecord(userId, sid, clientId, scopes, DateTime.UtcNow.AddHours(1));
        return sid;
    }

    private async Task<(string refreshToken, Guid sid)> IssueRefreshTokenGrant(Guid userId, string scopes, string clientId)
    {
        // The row is inserted before the JWT is built, so the token names a row that already
        // exists.
        var sid = Guid.NewGuid();
        await InsertOAuthSessionRecord(userId, sid, clientId, scopes);
        return (BuildRefreshTokenJwt(userId, scopes, clientId, sid), sid);
    }

    private async Task InsertOAuthSessionRecord(Guid userId, Guid sid, string? clientId = null, string? scopes = null, DateTime? expiresAt = null)
    {
        // The 7-day default matches the refresh JWT expiry set in BuildRefreshTokenJwt.
        // Access-only sessions pass one hour instead.
        var expiryDate = expiresAt ?? DateTime.UtcNow.AddDays(7);
        var sessionData = new Dictionary<string, dynamic>
        {
            { "User", userId },
            { "SessionId", sid },
            { "ExpiresAt", expiryDate }
        };

        // ClientId and Scopes are written only when they are non-blank; otherwise those columns
        // stay unset.
        if (!string.IsNullOrWhiteSpace(clientId))
        {
            sessionData["ClientId"] = clientId;
        }

        if (!string.IsNullOrWhiteSpace(scopes))
        {
            sessionData["Scopes"] = scopes;
        }

        Attributes.AppendDefaultAttributes(sessionData, userId, true);

        await InsertRecordActionResult("OBROVIK_PROVIDER_OAUTH2_SESSIONS", sessionData, userId);
    }

    private string BuildRefreshTokenJwt(Guid userId, string scopes, string clientId, Guid sid)
    {
        // These claim names are the ones TryParseRefreshToken reads back: the user id, the type,
        // "Sid", "Scope" and, optionally, "Azp".
        var claims = new List<Claim>
        {
            new(JWTClaimTypes.UserId.ToString(), userId.ToString()),
            new(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType], JWTTokenTypes.REFRESH_TOKEN.ToString()),
            new("Sid", sid.ToString()),
            new("Scope", scopes ?? "")
        };

        if (!string.IsNullOrWhiteSpace(clientId))
        {
            claims.Add(new("Azp", clientId));
        }

        // The JWT lifetime is computed separately from the row's ExpiresAt, so the two can differ
        // by the time spent between the two calls.
        var expiry = DateTime.UtcNow.AddDays(7);
        return OAuth2JWTHelper.GenerateToken(claims, expiry, _componentContext);
    }

    public async Task<APIResult> Logout()
    {
        try
        {
            var tierCheck = await CheckOAuth2Tier(null, null);
            if (!tierCheck.Success)
            {
                return tierCheck;
            }

            var httpContext = _httpContextAccessor.HttpContext;
            // The user and sid are resolved before sign-out and cookie clearing, while the request
            // still carries the tokens.
            var (userId, sid) = await ResolveLogoutContext(httpContext!);

            if (httpContext != null)
            {
                // A sign-out failure is only logged, so cookie clearing and session revocation
                // still run.
                try
                {
                    await httpContext.SignOutAsync(TalteRexCookie.AccessToken.ToString());
                }
                catch (Exception signOutEx)
                {
                    _logger.LogWarning(signOutEx, "SignOutAsync failed during OAuth2 logout.");
                }

                ClearOAuthCookies(httpContext);
            }

            // A known sid revokes just that session. With only a user id, all of the user's
            // sessions are deleted. With neither, only the cookies are cleared.
            if (sid != Guid.Empty)
            {
                await RevokeOAuthSession(sid, userId);
            }
            else if (userId != Guid.Empty)
            {
                await RevokeAllUserSessions(userId);
            }

            return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).LOGOUT_SUCCESSFULLY.GetAPIResult();
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
        }
    }

    private static void ClearOAuthCookies(HttpContext httpContext)
    {
        // A past expiry makes the browser discard each cookie. Browsers accept SameSite=None only
        // together with Secure.
        var expiredCookieOptions = new CookieOptions
        {
            Expires = DateTime.UtcNow.AddDays(-1),
            Secure = true,
            HttpOnly = true,
            SameSite = SameSiteMode.None
        };

        var cookiesToClear = new[]
        {
            TalteRexCookie.AccessToken.ToString(),
            TalteRexCookie.People.ToString(),
            TalteRexCookie.IdToken.ToString()
        };

        foreach (var cookieName in cookiesToClear)
        {
            // The same blank value and expired options are written for the AccessToken, People and
            // IdToken cookies.
            httpContext.Response.Cookies.Append(cookieName, "", expiredCookieOptions);
        }
    }

    private async Task<(Guid userId, Guid sid)> ResolveLogoutContext(HttpContext httpContext)
    {
        // A user id from GetUserId takes precedence. The bearer header is tried first, then the
        // IdToken cookie, then the AccessToken cookie, and the first non-empty sid found is
        // returned.
        var userId = await GetUserId();

        var authHeader = httpContext?.Request.Headers["Authorization"].FirstOrDefault();
        // Unlike GetUserInfo, the prefix here is matched case-insensitively.
        if (!string.IsNullOrWhiteSpace(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var bearerToken = authHeader["Bearer ".Length..].Trim();
            // The bearer value must look like a JWT and pass IsJWTValid. If it fails, the cookies
            // are tried instead.
            if (OAuth2JWTHelper.LooksLikeJwt(bearerToken) && OAuth2JWTHelper.IsJWTValid(bearerToken, _componentContext))
            {
                var userIdFromBearer = OAuth2JWTHelper.GetUserIdFromToken(bearerToken);
                var sidFromBearer = OAuth2JWTHelper.GetSidFromToken(bearerToken);

                if (userId == Guid.Empty && userIdFromBearer != Guid.Empty)
                {
                    userId = userIdFromBearer;
                }

                if (sidFromBearer != Guid.Empty)
                {
                    return (userId, sidFromBearer);
                }
            }
        }

        // With no cookie collection, only the user id can be returned and the sid stays empty.
        if (httpContext?.Request.Cookies == null)
        {
            return (userId, Guid.Empty);
        }

        var cookiesToCheck = new[]
        {
            TalteRexCookie.IdToken.ToString(),
            TalteRexCookie.AccessToken.ToString()
        };

        foreach (var cookieName in cookiesToCheck)
        {
            if (!httpContext.Request.Cookies.TryGetValue(cookieName, out var cookieValue)
                || string.IsNullOrWhiteSpace(cookieValue)
                || !OAuth2JWTHelper.LooksLikeJwt(cookieValue))
            {
                continue;
            }

            var userIdFromToken = OAuth2JWTHelper.GetUserIdFromToken(cookieValue);
            var sidFromToken = OAuth2JWTHelper.GetSidFromToken(cookieValue);

            if (userId == Guid.Empty && userIdFromToken != Guid.Empty)
            {
                userId = userIdFromToken;
            }

            if (sidFromToken != Guid.Empty)
            {
                return (userId, sidFromToken);
            }
        }

        return (userId, Guid.Empty);
    }

    /// <summary>
    /// The user filter is added only for a non-empty userId. With the default value, rows are
    /// deleted by sid alone.
    /// </summary>
    private async Task RevokeOAuthSession(Guid sid, Guid userId = default)
    {
        var searchParams = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "SessionId",
                CaseSensitive = false,
                Condition = AttributeCondition.IsEqualTo,
                Value = sid
            }
        };

        if (userId != Guid.Empty)
        {
            searchParams.Add(new DatabaseQuerySearchItem
            {
                Name = "User",
                CaseSensitive = false,
                Condition = AttributeCondition.IsEqualTo,
                Value = userId
            });
        }

        await DeleteRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SESSIONS", searchParams, null);
    }

    private async Task RevokeAllUserSessions(Guid userId)
    {
        // Matches on User only, so every session row of that user is deleted.
        var searchParams = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "User",
                CaseSensitive = false,
                Condition = AttributeCondition.IsEqualTo,
                Value = userId
            }
        };

        await DeleteRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SESSIONS", searchParams, null);
    }

    private async Task<string> GenerateResponseURL(OAuth2AuthorizationRequest parameters)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        // The generated code becomes the cache key for the config built below.
        var code = GenerateCode(64);

        var userId = await GetUserId();
        // Data that is not a string leaves allowedScopes null.
        var allowedScopes = (await GetUserScopes(parameters.scope)).Data as string;

        var config = new OAuth2CodeConfig
        {
            ClientID = parameters.client_id,
            UserID = userId,
            ResponseType = parameters.response_type,
            Scopes = allowedScopes,
        };

        var setCacheActionRequest = new TalteRexComponentActionRequest()
        {
            Action = CacheProviderActionsExtension.Cache(ProviderActionsExtension.Provider(Actions.Get())).Set,
            Data = new SetCacheModel()
            {
                Key = code,
                Entry = new APIResult()
                {
                    Success = true,
                    Data = config,
                }
            }
        };

        // The config is cached before any token is issued or the URL is built.
        await _componentContext.Actions.RunAction(setCacheActionRequest, null);

        var responseUrl = parameters.redirect_uri;
        responseUrl = GenerateQueryUrl(parameters, responseUrl);

        // The separator depends on whether the URL already has a query. For example, "/cb" becomes
        // "/cb?code=X", while "/cb?a=1" becomes "/cb?a=1&code=X". Only the code is URL-encoded.
        if (parameters.response_type.ToLower().Contains("code")) responseUrl = responseUrl + (responseUrl.Contains("?") ? "&" : "?") + $"code={WebUtility.UrlEncode(code)}";

        // "token" must be a whole space-separated word here, so a response type of "id_token"
        // alone issues no access token. This differs from the substring matching in
        // GenerateResponseDictionary.
        if (parameters.response_type.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("token"))
        {
            var sid = await IssueAccessTokenSession(userId, parameters.client_id, allowedScopes);
            var token = OAuth2JWTHelper.GenerateAccessToken(userId, allowedScopes, sid, _componentContext);
            responseUrl = responseUrl + (responseUrl.Contains("?") ? "&" : "?") + "access_token=" + token;
        }

        // This check is a case-sensitive substring match, with no ToLower applied.
        if (parameters.response_type.Contains("id_token"))
        {
            var id_token = await GenerateIDToken(userId, parameters.client_id, allowedScopes, _componentContext);
            responseUrl = responseUrl + (responseUrl.Contains("?") ? "&" : "?") + "id_token=" + id_token;
        }

        return responseUrl;
    }
}
