/*
 * Stores service-client grants and issues OAuth2 tokens that are each tied to a revocable session
 * row. UpdateServiceClients checks each submitted grant against the registered clients, the scope
 * catalog and the organization's users, then packs every grant into a single configuration string.
 * Token responses are built through IssueRefreshTokenGrant or IssueAccessTokenSession; both insert
 * a row in OBROVIK_PROVIDER_OAUTH2_SESSIONS and return its session id, which every access token then
 * carries. TryParseRefreshToken reads a refresh JWT back into its user, session, scopes, client,
 * organization and action selection, and SessionExistsInDatabase and DeleteRefreshTokenRecord find
 * or remove that row by user and sid. Logout signs the browser out, expires the cookies and
 * revokes one session or all of the user's sessions.
 */
using TalteRex.Abstractions.Providers.OAuth2;
using System.Net.Http.Headers;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;
using System.Text.Json;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using Microsoft.AspNetCore.Http;
using System.Net.Sockets;
using System.Net.Http;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.OAuth2.OAuthLink;

public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
{
    /// <summary>
    /// Replaces the whole grant list on every call. Validation returns on the first bad entry,
    /// before anything is written, so a rejected request leaves the stored list unchanged. An empty
    /// Items list writes an empty string, which removes every grant.
    /// </summary>
    public async Task<APIResult> UpdateServiceClients(object? obj)
    {
        try
        {
            var tierCheck = await CheckOAuth2Tier();
            if (!tierCheck.Success) return tierCheck;

            // A null deserialization result becomes an empty model, so it saves an empty grant
            // list rather than failing.
            var request = ActionHelper.DeserializeSingleValue<UpdateServiceClientsOAuthLinkModel>(obj)
                          ?? new UpdateServiceClientsOAuthLinkModel();

            // Known client ids (lowercased) and the scope catalog. A grant can only
            // name a registered client and scopes that exist in the catalog.
            var clientsResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS");
            // Client ids are compared lowercased. The submitted id is lowercased only for the
            // Contains check below, and the entry stores it with its original casing.
            var clientIds = ((clientsResult.Data as List<Dictionary<string, object?>>) ?? [])
                .Select(c => c.GetValueOrDefault("ClientId")?.ToString()?.Trim().ToLowerInvariant() ?? "")
                .Where(c => c.Length > 0)
                .ToHashSet();

            var scopesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES");
            var catalog = ((scopesResult.Data as List<Dictionary<string, object?>>) ?? [])
                .Select(s => s.GetValueOrDefault("Slug")?.ToString()?.Trim().ToLowerInvariant() ?? "")
                .Where(s => s.Length > 0)
                .ToHashSet();

            var entries = new List<string>();
            // The set ignores case, so "App" and "app" in one request count as the same client and
            // the second is rejected.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in request.Items ?? new List<ServiceClientEntryOAuthLinkModel>())
            {
                var clientId = item.ClientId?.Trim() ?? "";
                if (!clientIds.Contains(clientId.ToLowerInvariant()))
                    return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(
                        $"The client {clientId} no longer exists. Pick a client from the list.");

                // One grant per client - duplicates would silently collapse later.
                if (!seen.Add(clientId))
                    return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(
                        $"The client {clientId} is already a service client. Edit its existing entry instead.");

                // A single-account grant: the user is fixed.
                // The picker submits GUIDs; a pasted email is still resolved.
                var userRef = item.User?.Trim() ?? "";
                // Guid.TryParse resets userId to Guid.Empty on failure. Input that is neither a
                // GUID nor contains '@' therefore stays Empty and fails the user check below.
                var userId = Guid.Empty;
                // The email lookup runs only when the input is not a GUID and contains '@'.
                if (!Guid.TryParse(userRef, out userId) && userRef.Contains('@'))
                {
                    var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Authentication().FindUserIdByEmail,
                        Data = new FindUserIdByEmailModel() { Email = userRef }
                    });
                    // A failed lookup, or data that does not parse as a GUID, yields Guid.Empty,
                    // which the existence check below rejects.
                    userId = result.Success && Guid.TryParse(result.Data?.ToString(), out var foundUserId)
                        ? foundUserId
                        : Guid.Empty;
                }

                // The stored id must be a real user in the organization - it is what
                // lands in the JWT `sub`, so a wrong GUID would issue broken tokens.
                if (userId == Guid.Empty || ((await GetUserRowsResult(userId).ConfigureAwait(false)).Data as List<Dictionary<string, object?>>) is not { Count: > 0 })
                {
                    // The message depends on the shape of the input: a GUID with no matching user,
                    // an email that resolved to nobody in the organization, or anything else.
                    var detail = Guid.TryParse(userRef, out _)
                        ? $"No user with the id {userRef}."
                        : userRef.Contains('@')
                            ? $"No user with the email {userRef} in your current organization. Pick the user from the list, or paste their user id."
                            : $"\"{userRef}\" is not an email or a user id. Pick the user from the list.";
                    return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(detail);
                }

                // Normalize and validate the client's scope allowance against the catalog.
                var scopes = (item.Scopes ?? [])
                    .Select(s => s?.Trim().ToLowerInvariant() ?? "")
                    .Where(s => s.Length > 0 && s != "openid")
                    .Distinct()
                    .ToList();

                // '|' and '=' are the separators of the packed entry format, so a scope containing
                // either is rejected together with scopes missing from the catalog. "openid" was
                // already filtered out above, so a grant never stores it.
                var unknown = scopes.Where(s => !catalog.Contains(s) || s.Contains('|') || s.Contains('=')).ToList();
                if (unknown.Count > 0)
                    return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(
                        "These scopes are not in the scope catalog: " + string.Join(", ", unknown) +
                        ". Create them on the Scopes page first.");

                // Each entry is clientId=userId followed by its scopes, all joined with '|'. For
                // example, client "svc" with user G and scopes read and write gives
                // "svc=G|read|write". A grant with no scopes is just "svc=G".
                entries.Add(string.Join("|", new[] { $"{clientId}={userId}" }.Concat(scopes)));
            }

            // Entries are separated by single spaces, so the stored value is one line covering
            // every grant, in submission order.
            var packed = string.Join(" ", entries);
            // The packed string goes under the ServiceClients setting of this plugin's
            // configuration, keyed by GetCode().
            await _componentContext.Config.SetConfig(GetCode(),
                OAuthLinkPluginOBROVIKConfigurationExtension.OAuthlinkPlugin(PluginOBROVIKConfigurationExtension.Plugin(OBROVIKConfiguration.Get())).ServiceClients, packed)
                .ConfigureAwait(false);

            var adminUserId = await GetUserId();
            // Only the acting user and the entry count are logged, not the grant contents.
            Console.WriteLine($"[OAuth2][service-clients] UPDATED by user={adminUserId} entries={entries.Count}");

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[Error] {exception}");
            // Unexpected exceptions are printed to the console and reported as DATA_NOT_VALID
            // instead of being rethrown.
            return ErrorCodes.Get().OAuth2().DATA_NOT_VALID.GetAPIResult();
        }
    }

    /// <summary>
    /// Every call creates a new session row and refresh token, and the access token carries that
    /// new sid. No existing session is changed here. The scopes are passed through TokenScopesAsync
    /// together with actionSelection before they go into the access token, while the "scope" field
    /// echoes the raw string.
    /// </summary>
    private async Task<Dictionary<string, object>> GenerateRefreshTokenResponse(Guid userId, string scopes, string clientId, Guid? organizationId, string actionSelection = "")
    {
        var (refreshToken, sid) = await IssueRefreshTokenGrant(userId, scopes, clientId, organizationId, actionSelection);

        var response = new Dictionary<string, object>();
        var access_token = OAuth2JWTHelper.GenerateAccessToken(userId, await TokenScopesAsync(scopes, actionSelection), sid, _componentContext, organizationId);
        response.Add(JWTTokenTypes.access_token.ToString(), access_token);

        // The id token is added only when the scopes contain "openid" as a case-insensitive
        // substring.
        if (!string.IsNullOrWhiteSpace(scopes) && scopes.ToLower().Contains("openid"))
        {
            var id_token = await GenerateIDToken(userId, clientId, scopes, _componentContext);
            response.Add(JWTTokenTypes.id_token.ToString(), id_token);
        }

        response.Add(JWTTokenTypes.refresh_token.ToString(), refreshToken);
        // expires_in is a fixed 3599 seconds and is not read from the generated token.
        response.Add("expires_in", 3599);
        response.Add("token_type", "Bearer");
        response.Add("scope", scopes);

        return response;
    }

    /// <summary>
    /// Checks the signature and expiry first, then requires the type claim to equal Refresh, so
    /// access or id tokens are not accepted here. This method does not look at the session row;
    /// SessionExistsInDatabase does that separately.
    /// </summary>
    private bool TryParseRefreshToken(string refreshToken, out Guid userId, out Guid sid, out string scopes, out string clientId, out Guid? organizationId, out string actionSelection)
    {
        // The outputs are cleared first, so every false return leaves them empty or null.
        userId = Guid.Empty;
        sid = Guid.Empty;
        scopes = "";
        clientId = "";
        organizationId = null;
        actionSelection = "";

        if (!OAuth2JWTHelper.IsJWTValid(refreshToken, _componentContext)
            || OAuth2JWTHelper.IsJWTExpired(refreshToken))
        {
            return false;
        }

        var handler = new JwtSecurityTokenHandler();
        var jwt = handler.ReadJwtToken(refreshToken);

        if (jwt?.Claims == null)
        {
            return false;
        }

        // The type claim is matched with Contains on the claim type, so any claim whose type
        // includes that key text can match.
        var jwtType = jwt.Claims.FirstOrDefault(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType], StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        if (!string.Equals(jwtType, JWTTokenTypes.refresh_token.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var uid = jwt.Claims.FirstOrDefault(c => c.Type.Contains(JWTClaimTypes.UserId.ToString(), StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        // Reads the "Sid" claim that BuildRefreshTokenJwt writes, in any casing.
        var sessionId = jwt.Claims.FirstOrDefault(c => string.Equals(c.Type, "Sid", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Type, "sid", StringComparison.OrdinalIgnoreCase))?.Value ?? "";

        // Both the user id and the sid must parse as GUIDs before the remaining claims are read.
        if (!Guid.TryParse(uid, out userId) || !Guid.TryParse(sessionId, out sid))
        {
            return false;
        }

        scopes = jwt.Claims.FirstOrDefault(c => string.Equals(c.Type, "Scope", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Type, "scope", StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        // The client comes from "Azp" or "client_id". It is empty when the token was issued
        // without a client id, because BuildRefreshTokenJwt then omits Azp.
        clientId = jwt.Claims.FirstOrDefault(c => string.Equals(c.Type, "Azp", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Type, "client_id", StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        organizationId = OAuth2JWTHelper.GetOrganizationId(jwt);
        // This claim is matched case-sensitively, exactly as BuildRefreshTokenJwt writes it, and
        // it is absent when the action selection was blank.
        actionSelection = jwt.Claims.FirstOrDefault(c => string.Equals(c.Type, "scope_actions", StringComparison.Ordinal))?.Value ?? "";
        return userId != Guid.Empty && sid != Guid.Empty;
    }

    /// <summary>
    /// Returns true only when the query succeeds and finds a row matching both the user and the
    /// sid. ExpiresAt is not part of the search.
    /// </summary>
    private async Task<bool> SessionExistsInDatabase(Guid userId, Guid sid)
    {
        var query = new List<DatabaseQuerySearchItem>()
        {
            new DatabaseQuerySearchItem() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId },
            new DatabaseQuerySearchItem() { Name = "SessionId", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = sid }
        };

        var tokenResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SESSIONS", query);
        var result = tokenResult.Data as List<Dictionary<string, object?>>;
        return tokenResult.Success && (result?.Count ?? 0) > 0;
    }

    /// <summary>
    /// Removes every row matching both the user and the sid. The delete result is ignored.
    /// </summary>
    private async Task DeleteRefreshTokenRecord(Guid userId, Guid sid)
    {
        var query = new List<DatabaseQuerySearchItem>()
        {
            new DatabaseQuerySearchItem() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId },
            new DatabaseQuerySearchItem() { Name = "SessionId", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = sid }
        };

        await DeleteRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SESSIONS", query);
    }

    public async Task<Dictionary<string, object>> GenerateResponseDictionary(OAuth2TokenRequest parameters, OAuth2CodeConfig codeConfig)
    {
        var response = new Dictionary<string, object>();
        // Organization and action selection come only from an OAuthLinkCodeConfig. Any other code
        // config gives null and "".
        var organizationId = (codeConfig as OAuthLinkCodeConfig)?.OrganizationId;
        var actionSelection = (codeConfig as OAuthLinkCodeConfig)?.ActionSelection ?? "";

        Guid sid;
        // offline_access decides whether a refresh token is issued. Either branch produces the sid
        // that the access token carries.
        if (HasScope(codeConfig.Scopes, "offline_access"))
        {
            // A refresh token rides this grant: it gets a session row and donates
            // its session id, so the long-lived refresh and its short-lived access
            // tokens share one revocable DB session.
            var (refreshToken, grantedSid) = await IssueRefreshTokenGrant(
                codeConfig.UserID, codeConfig.Scopes ?? "", codeConfig.ClientID, organizationId, actionSelection);
            sid = grantedSid;
            response.Add(JWTTokenTypes.refresh_token.ToString(), refreshToken);
        }
        else
        {
            // The issued session gets the 1-hour token TTL rather than the 7-day default.
            sid = await IssueAccessTokenSession(codeConfig.UserID, codeConfig.ClientID, codeConfig.Scopes);
        }

        var access_token = OAuth2JWTHelper.GenerateAccessToken(codeConfig.UserID, await TokenScopesAsync(codeConfig.Scopes, actionSelection), sid, _componentContext, organizationId);
        // The id token is always generated, even when the response type ends up leaving it out.
        var id_token = await GenerateIDToken(codeConfig.UserID, codeConfig.ClientID, codeConfig.Scopes ?? "", _componentContext);

        // Response types are matched as substrings. "token" also matches "id_token", so a plain
        // "id_token" request still gets an access token. The ContainsKey guards stop a second Add
        // from throwing. For "code id_token" with openid, the code branch adds both tokens and the
        // later branches skip.
        if (codeConfig.ResponseType.ToLower().Contains("code"))
        {
            // openid is detected as a case-insensitive substring of the scopes, the same way
            // GenerateRefreshTokenResponse does it.
            if ((codeConfig.Scopes ?? "").ToLower().Contains("openid"))
            {
                response.Add(JWTTokenTypes.access_token.ToString(), access_token);
                response.Add(JWTTokenTypes.id_token.ToString(), id_token);
            }
            else
            {
                response.Add(JWTTokenTypes.access_token.ToString(), access_token);
            }
        }
        if (codeConfig.ResponseType.ToLower().Contains("token"))
        {
            if (!response.ContainsKey(JWTTokenTypes.access_token.ToString()))
            {
                response.Add(JWTTokenTypes.access_token.ToString(), access_token);
            }
        }
        if (codeConfig.ResponseType.ToLower().Contains("id_token"))
        {
            if (!response.ContainsKey(JWTTokenTypes.id_token.ToString()))
            {
                response.Add(JWTTokenTypes.id_token.ToString(), id_token);
            }
        }

        // state is echoed back only when the request supplied a non-blank value.
        if (!string.IsNullOrWhiteSpace(parameters.state))
        {
            response.Add("state", parameters.state);
        }

        response.Add("expires_in", 3599);
        response.Add("token_type", "Bearer");
        // Echoes codeConfig.Scopes unchanged, not the TokenScopesAsync result that went into the
        // access token.
        response.Add("scope", codeConfig.Scopes);

        return response;
    }

    /// <summary>Issues a standalone access_token grant: a session row with the 1-hour
    /// token TTL but no refresh token.</summary>
    private async Task<Guid> IssueAccessTokenSession(Guid userId, string? clientId = null, string? scopes = null)
    {
        // A fresh random sid per grant, so each token's session can be revoked on its own.
        var sid = Guid.NewGuid();
        await InsertOAuthSessionRecord(userId, sid, clientId, scopes, DateTime.UtcNow.AddHours(1));
        return sid;
    }

    /// <summary>Issues a refresh_token grant: a session row (7-day TTL) plus the refresh
    /// JWT carrying that session id. The refresh token (never persisted) spends its
    /// full 7-day lifetime unless revoked.</summary>
    private async Task<(string refreshToken, Guid sid)> IssueRefreshTokenGrant(Guid userId, string scopes, string clientId, Guid? organizationId, string actionSelection = "")
    {
        var sid = Guid.NewGuid();
        // The session row is written first and its sid is then embedded in the JWT, so the token
        // names the row that revocation deletes.
        await InsertOAuthSessionRecord(userId, sid, clientId, scopes);
        var refreshToken = BuildRefreshTokenJwt(userId, scopes, clientId, sid, organizationId, actionSelection);
        return (refreshToken, sid);
    }

    private async Task InsertOAuthSessionRecord(Guid userId, Guid sid, string? clientId = null, string? scopes = null, DateTime? expiresAt = null)
    {
        // The 7-day default matches the refresh JWT's 7-day expiry set in BuildRefreshTokenJwt.
        // Access-only sessions pass one hour instead.
        var expires = expiresAt ?? DateTime.UtcNow.AddDays(7);
        var dictionary = new Dictionary<string, object>()
        {
            { "User", userId },
            { "SessionId", sid },
            { "ExpiresAt", expires }
        };

        // The ClientId and Scopes columns are set only when they are non-blank. A grant without a
        // client id leaves that column unset.
        if (!string.IsNullOrWhiteSpace(clientId))
        {
            dictionary["ClientId"] = clientId;
        }

        if (!string.IsNullOrWhiteSpace(scopes))
        {
            dictionary["Scopes"] = scopes;
        }

        Attributes.AppendDefaultAttributes(dictionary, userId, true);
        await InsertRecordActionResult("OBROVIK_PROVIDER_OAUTH2_SESSIONS", dictionary, userId);
    }

    private string BuildRefreshTokenJwt(Guid userId, string scopes, string clientId, Guid sid, Guid? organizationId, string actionSelection = "")
    {
        var claims = new List<Claim>()
        {
            new Claim(JWTClaimTypes.UserId.ToString(), userId.ToString()),
            new Claim(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType], JWTTokenTypes.refresh_token.ToString()),
            new Claim("Sid", sid.ToString()),
            new Claim("Scope", scopes ?? "")
        };
        // The organization claim is added by the helper, and TryParseRefreshToken reads it back
        // through GetOrganizationId.
        OAuth2JWTHelper.AddOrganizationClaim(claims, organizationId);
        if (!string.IsNullOrWhiteSpace(actionSelection))
        {
            claims.Add(new Claim("scope_actions", actionSelection));
        }
        if (!string.IsNullOrWhiteSpace(clientId))
        {
            claims.Add(new Claim("Azp", clientId));
        }

        // The refresh JWT's 7-day lifetime is set independently of the session row's ExpiresAt.
        var expires = DateTime.UtcNow.AddDays(7);
        return OAuth2JWTHelper.GenerateToken(claims, expires, _componentContext);
    }

    public async Task<APIResult> Logout()
    {
        try
        {
            // The tier check runs first, so a failing tier returns before any cookie or session is
            // touched.
            var tierCheck = await CheckOAuth2Tier();
            if (!tierCheck.Success) return tierCheck;

            var httpContext = _httpContextAccessor.HttpContext;
            // The user and sid are resolved before sign-out and cookie clearing, while the request
            // still carries them.
            var (userId, sid) = await ResolveLogoutContext(httpContext);

            if (httpContext is not null)
            {
                try
                {
                    // A sign-out failure is only logged, so cookie clearing and session revocation
                    // still run.
                    await httpContext.SignOutAsync(TalteRexCookie.AccessToken.ToString());
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "SignOutAsync failed during OAuth2 logout.");
                }

                ClearOAuthCookies(httpContext);
            }

            // A known sid revokes just that session. With only a user id, all of the user's
            // sessions are revoked. With neither, only the cookies are cleared.
            if (sid != Guid.Empty)
            {
                await RevokeOAuthSession(sid, userId);
            }
            else if (userId != Guid.Empty)
            {
                await RevokeAllUserSessions(userId);
            }

            return SuccessCodesExtensions.GetAPIResult(OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).LOGOUT_SUCCESSFULLY);
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            // Any other exception becomes a generic error carrying the exception message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    // Expires the browser session cookie and the grant cookies
    // (HttpOnly/Secure/SameSite=None).
    private static void ClearOAuthCookies(HttpContext httpContext)
    {
        // A past expiry makes the browser discard each cookie. SameSite=None is only accepted by
        // browsers together with Secure.
        var options = new CookieOptions()
        {
            Expires = DateTime.UtcNow.AddDays(-1),
            Secure = true,
            HttpOnly = true,
            SameSite = SameSiteMode.None
        };

        // The same blank value and options are written for the browser cookie and both grant
        // cookies.
        foreach (var cookieName in new[] { TalteRexCookie.AccessToken.ToString(), TalteRexCookie.AccessTokenExpiry.ToString(), TalteRexCookie.RefreshToken.ToString() })
        {
            httpContext.Response.Cookies.Append(cookieName, "", options);
        }
    }
}
