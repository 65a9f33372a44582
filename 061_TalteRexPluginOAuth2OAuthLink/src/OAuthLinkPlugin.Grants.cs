/*
 * Handles the refresh_token and client_credentials grants of an OAuth2 token endpoint and lists
 * the configured service clients. The refresh path decodes the token, optionally matches the
 * client id, checks that the session still exists, deletes the old record and mints a new token
 * pair. The client_credentials path authenticates the client against the clients table, then
 * resolves the client id to a service user and approved scopes from the ServiceClients
 * configuration. It then checks each requested scope against that approval list and the scope
 * catalog before opening a session and signing an access token. Both grants return OAuth2 errors
 * as the payload of the same success code used for token responses, so callers must inspect the
 * payload to tell a grant from a refusal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.OAuth2.OAuthLink;

public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
{
    private async Task<APIResult> HandleRefreshTokenGrant(OAuth2TokenRequest parameters)
    {
        if (String.IsNullOrWhiteSpace(parameters.refresh_token))
        {
            OAuth2Error err = new OAuth2Error
            {
                error = "invalid_request",
                error_description = "Refresh token not provided"
            };
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(err);
        }

        // The token is trimmed before parsing, so surrounding whitespace in the form field does
        // not make an otherwise valid token fail.
        string refreshToken = parameters.refresh_token.Trim();

        // Decode the refresh token. Invalid or expired tokens both
        // produce the same error code so callers cannot tell them apart.
        if (!TryParseRefreshToken(
                refreshToken,
                out Guid userId,
                out Guid sid,
                out string scopes,
                out string clientId,
                out Guid? organizationId,
                out string actionSelection))
        {
            OAuth2Error err = new OAuth2Error
            {
                error = "invalid_grant",
                error_description = "Refresh token is invalid or expired"
            };
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(err);
        }

        // The client id check runs only when both the request and the token carry one, and it is
        // case-insensitive after trimming. For example, a token minted for "App-1" accepts a
        // request with client_id "app-1 ", and a request with no client_id skips the check
        // entirely.
        if (!String.IsNullOrWhiteSpace(parameters.client_id) &&
            !String.IsNullOrWhiteSpace(clientId) &&
            !String.Equals(parameters.client_id.Trim(), clientId, StringComparison.OrdinalIgnoreCase))
        {
            OAuth2Error err = new OAuth2Error
            {
                error = "invalid_grant",
                error_description = "Client id does not match refresh token"
            };
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(err);
        }

        // The session must still exist in the database; otherwise the
        // refresh token has been revoked.
        if (!(await SessionExistsInDatabase(userId, sid)))
        {
            OAuth2Error err = new OAuth2Error
            {
                error = "invalid_grant",
                error_description = "Refresh token has been revoked"
            };
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(err);
        }

        // Rotate the refresh token: delete the old record, then mint a
        // fresh pair.
        await DeleteRefreshTokenRecord(userId, sid);

        // The scopes, client id, organization and action selection decoded from the old token are
        // carried unchanged into the new pair, so a refresh can never widen or alter what the
        // original grant covered.
        Dictionary<string, object> tokenResponse =
            await GenerateRefreshTokenResponse(userId, scopes, clientId, organizationId, actionSelection);

        // State is echoed back only when the caller supplied a non-blank value; otherwise the
        // response has no state key.
        if (!String.IsNullOrWhiteSpace(parameters.state))
        {
            tokenResponse.Add("state", parameters.state);
        }

        return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(tokenResponse);
    }

    // RFC 6749 §4.4 — client_credentials grant for machine-to-machine access.
    // An authenticated client gets a one-hour access token on behalf of its
    // mapped service user. No refresh token is issued.
    private async Task<APIResult> HandleClientCredentialsGrant(OAuth2TokenRequest parameters)
    {
        // Without an HTTP context or a form body, form stays null, so client_secret falls back to
        // the Basic header and scope defaults to openid further down.
        HttpRequest httpRequest = _httpContextAccessor?.HttpContext?.Request;
        IFormCollection form = null;
        if (httpRequest != null && httpRequest.HasFormContentType)
        {
            form = await httpRequest.ReadFormAsync();
        }

        // The remote address is used only in the log lines below and becomes "unknown" when the
        // connection does not expose one.
        string remote = httpRequest?.HttpContext?.Connection?.RemoteIpAddress?.ToString() ?? "unknown";
        string clientId = parameters.client_id?.Trim() ?? "";
        string clientSecret = form?["client_secret"].FirstOrDefault() ?? "";

        // Alternative transport: HTTP Basic with client_id:client_secret.
        string authHeader = httpRequest?.Headers["Authorization"].FirstOrDefault() ?? "";
        // A Basic header replaces both the form client id and the secret, but only when the
        // decoded text has a colon after at least one character. Each half is URL-decoded after
        // the split on the first colon, so "svc%2Da:p%3Aw" yields client "svc-a" and secret "p:w".
        // A header with no colon or an empty id leaves the form values in place.
        if (authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string decoded = System.Text.Encoding.UTF8.GetString(
                    Convert.FromBase64String(authHeader.Substring("Basic ".Length).Trim()));
                int colon = decoded.IndexOf(':');
                if (colon > 0)
                {
                    clientId = WebUtility.UrlDecode(decoded.Substring(0, colon));
                    clientSecret = WebUtility.UrlDecode(decoded.Substring(colon + 1));
                }
            }
            catch (FormatException)
            {
                // Base64 that cannot be decoded ends the request as a client authentication
                // failure rather than falling back to the form credentials.
                return OAuth2ClientAuthenticationFailedResult();
            }
        }

        // Both values must be non-blank before the database is queried, so an empty secret can
        // never match a stored row.
        if (String.IsNullOrWhiteSpace(clientId) || String.IsNullOrWhiteSpace(clientSecret))
        {
            Console.WriteLine($"[OAuth2][client_credentials] REFUSE invalid_client: credentials missing remote={remote}");
            return OAuth2ClientAuthenticationFailedResult();
        }

        // Authenticate the client by its client id and secret.
        string tableName = "OBROVIK_PROVIDER_OAUTH2_CLIENTS";
        // A row must match both conditions: the client id is compared case-insensitively and the
        // secret case-sensitively.
        List<DatabaseQuerySearchItem> searchItems = new List<DatabaseQuerySearchItem>
        {
            new DatabaseQuerySearchItem
            {
                Name = "ClientId",
                CaseSensitive = false,
                Condition = AttributeCondition.Equal,
                Value = clientId
            },
            new DatabaseQuerySearchItem
            {
                Name = "ClientSecret",
                CaseSensitive = true,
                Condition = AttributeCondition.Equal,
                Value = clientSecret
            }
        };

        APIResult result = await GetRecordsActionResult(tableName, searchItems);
        List<Dictionary<string, object>> rows = result.Data as List<Dictionary<string, object>>;
        // A null result or Data that is not a row list is treated the same as no matching client.
        if (rows == null || rows.Count <= 0)
        {
            Console.WriteLine($"[OAuth2][client_credentials] REFUSE invalid_client: client={clientId} remote={remote}");
            return OAuth2ClientAuthenticationFailedResult();
        }

        // The client id maps to a dedicated service user which carries its
        // approved scope list.
        //
        // ServiceClients format (entries separated by space/comma/semicolon):
        //   <client_id>=<serviceUserGuid>|<scope>[|<scope>...]
        // e.g. svc-host-a=5a8b7b15-9f4b-4a7a-a0c8-3d1b2b6a4f10|content|upload|search
        (Guid serviceUserId, HashSet<string> approvedScopes) = await ServiceClientEntryAsync(clientId);
        // When the configuration has no usable entry, the id is Guid.Empty and the user lookup is
        // skipped. Otherwise the mapped user must return at least one row, so a mapping that
        // points to a deleted user is refused the same way as a missing mapping.
        if (serviceUserId == Guid.Empty ||
            (await GetUserRowsResult(serviceUserId).ConfigureAwait(false)).Data is not List<Dictionary<string, object>> svcRows ||
            svcRows.Count <= 0)
        {
            // No mapping for this client id, or its mapped user does not exist.
            Console.WriteLine($"[OAuth2][client_credentials] REFUSE unauthorized_client: client={clientId} not mapped to an existing service user remote={remote}");
            OAuth2Error noScopes = new OAuth2Error
            {
                error = "unauthorized_client",
                error_description = "This client may not use client_credentials"
            };
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(noScopes);
        }

        // Scopes come only from the form, split on spaces, lowercased and de-duplicated, with
        // openid used when none are sent. offline_access is dropped because this grant issues no
        // refresh token. For example, "OpenID content content offline_access" becomes [openid,
        // content].
        List<string> requested = (form?["scope"].FirstOrDefault() ?? "openid")
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToLowerInvariant())
            .Where(s => !string.Equals(s, "offline_access", StringComparison.OrdinalIgnoreCase))
            .Distinct()
            .ToList();

        // Scope rights come from the mapped service user, not the client.
        // 'openid' is always allowed; any other scope that is not approved is
        // refused with invalid_scope.
        List<string> unauthorized = requested
            .Where(s => s != "openid" && !approvedScopes.Contains(s))
            .ToList();
        // Approval is checked before the catalog, so a scope that is both unapproved and unknown
        // is reported as not approved. With approved {content}, requesting "content search"
        // refuses with "search".
        if (unauthorized.Count > 0)
        {
            Console.WriteLine($"[OAuth2][client_credentials] REFUSE invalid_scope: client={clientId} user={serviceUserId} not approved=[{String.Join(" ", unauthorized)}] remote={remote}");
            OAuth2Error invalidScope = new OAuth2Error
            {
                error = "invalid_scope",
                error_description = "Scopes not approved for this client: " + String.Join(", ", unauthorized)
            };
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(invalidScope);
        }

        // Validate the requested scopes against the scope catalog
        // (OBROVIK_PROVIDER_OAUTH2_SCOPES). The built-in openid scope is always valid.
        APIResult scopeResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES");
        // The catalog is built from trimmed, lowercased Slug values, and blank slugs are ignored.
        // If the scopes query returns no row list, the catalog is empty and every scope except
        // openid is reported as unknown.
        HashSet<string> catalog = (scopeResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>())
            .Select(s => s.GetValueOrDefault("Slug")?.ToString()?.Trim().ToLowerInvariant() ?? "")
            .Where(s => s.Length > 0)
            .ToHashSet();

        List<string> unknownScopes = requested
            .Where(s => s != "openid" && !catalog.Contains(s))
            .ToList();
        if (unknownScopes.Count > 0)
        {
            Console.WriteLine($"[OAuth2][client_credentials] REFUSE invalid_scope: client={clientId} user={serviceUserId} not in catalog=[{String.Join(" ", unknownScopes)}] remote={remote}");
            OAuth2Error err = new OAuth2Error
            {
                error = "invalid_scope",
                error_description = "Unknown scopes: " + String.Join(", ", unknownScopes)
            };
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(err);
        }

        // The access token is issued for the mapped service user under a new
        // session that carries the requested scopes.
        string scopes = String.Join(" ", requested);
        // Every successful grant opens a new session for the service user, so repeated calls by
        // one client produce separate sessions.
        Guid sid = await IssueAccessTokenSession(serviceUserId, clientId, scopes);

        Console.WriteLine($"[OAuth2][client_credentials] GRANT client={clientId} user={serviceUserId} sid={sid} scopes=[{scopes}] remote={remote}");

        // The response holds only an access token, expires_in reported as 3599 seconds, the token
        // type and the granted scopes.
        Dictionary<string, object> tokenResponse = new Dictionary<string, object>
        {
            { JWTTokenTypes.access_token.ToString(), OAuth2JWTHelper.GenerateAccessToken(serviceUserId, await TokenScopesAsync(scopes), sid, _componentContext) },
            { "expires_in", 3600 - 1 },
            { "token_type", "Bearer" },
            { "scope", scopes }
        };

        return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(tokenResponse);
    }

    // Reads the ServiceClients configuration and returns the mapped service-user
    // Guid and the approved scope set for the given client id.
    // Format: <client_id>=<userGuid>|<scope>[|<scope>...] (see entry format above).
    private async Task<(Guid UserId, HashSet<string> Scopes)> ServiceClientEntryAsync(string clientId)
    {
        // The configuration is read on every call, so edits to ServiceClients take effect on the
        // next grant without a restart.
        object value = await _componentContext.Config.GetConfig(GetCode(),
            OBROVIKConfiguration.Get().Plugin().OAuthlinkPlugin().ServiceClients).ConfigureAwait(false);
        string configured = value?.ToString() ?? "";

        // Entries are separated by spaces, commas, semicolons or line breaks, so a single entry
        // cannot contain any of these characters.
        foreach (string entry in configured.Split(new[] { ' ', ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split('=', 2);
            // Only the first '=' splits an entry, and the client id match ignores case. The first
            // entry that matches and has a valid Guid wins.
            if (parts.Length != 2 || !String.Equals(parts[0].Trim(), clientId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // <userGuid>|<scope>[|<scope>...] — the first token must be the Guid.
            string[] tokens = parts[1].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A matching entry whose first token is not a Guid is skipped rather than failing the
            // lookup, so a later entry for the same client id can still apply.
            if (tokens.Length == 0 || !Guid.TryParse(tokens[0], out Guid userId))
            {
                continue;
            }

            HashSet<string> scopes = tokens.Skip(1)
                .Select(s => s.ToLowerInvariant())
                .ToHashSet();
            return (userId, scopes);
        }

        // No usable entry yields Guid.Empty and an empty scope set, which the grant treats as
        // unauthorized_client.
        return (Guid.Empty, new HashSet<string>());
    }

    // Returns the configured service clients: one entry per mapped client id
    // with the client name, the service user and its approved scopes.
    // Requires the OAuth2 tier check to pass.
    public async Task<APIResult> GetServiceClients()
    {
        try
        {
            // A failed tier check is returned unchanged, so no configuration or client data is
            // read.
            APIResult tierResult = await CheckOAuth2Tier();
            if (!tierResult.Success)
            {
                return tierResult;
            }

            object value = await _componentContext.Config.GetConfig(GetCode(),
                OBROVIKConfiguration.Get().Plugin().OAuthlinkPlugin().ServiceClients).ConfigureAwait(false);
            string configured = value?.ToString() ?? "";

            APIResult clientsResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS");
            // Client names are keyed by lowercased ClientId so that they can be matched against
            // the configured ids regardless of case. When several rows share an id, the first row
            // wins, and its DisplayName is preferred over Name, with "" if both are blank.
            Dictionary<string, string> clientNames = (clientsResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>())
                .Where(c => c.GetValueOrDefault("ClientId") != null)
                .GroupBy(c => c["ClientId"].ToString().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First().GetValueOrDefault("DisplayName")?.ToString() is { Length: > 0 } name
                    ? name
                    : g.First().GetValueOrDefault("Name")?.ToString() ?? "");

            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            // Entries are parsed the same way as in ServiceClientEntryAsync but without filtering
            // by client id. Entries without '=' are skipped, while entries with an unparsable Guid
            // are still listed with an empty UserId and UserExists false.
            foreach (string entry in configured.Split(new[] { ' ', ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split('=', 2);
                if (parts.Length == 2)
                {
                    string clientId = parts[0].Trim();
                    string[] userAndScopes = parts[1].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    Guid userId = userAndScopes.Length > 0 && Guid.TryParse(userAndScopes[0], out Guid parsedId) ? parsedId : Guid.Empty;
                    // Each entry with a Guid costs one user lookup, and only the first returned
                    // row is used for the name and email.
                    Dictionary<string, object> user = userId == Guid.Empty ? null :
                        (await GetUserRowsResult(userId).ConfigureAwait(false)).Data is List<Dictionary<string, object>> userRows
                            ? userRows.FirstOrDefault()
                            : null;
                    // ClientExists and UserExists let an administrator spot mappings whose client
                    // row or service user is missing. Unlike in the grant path, scopes are
                    // de-duplicated here.
                    rows.Add(new Dictionary<string, object>
                    {
                        { "ClientId", clientId },
                        { "ClientName", clientNames.GetValueOrDefault(clientId.ToLowerInvariant()) ?? "" },
                        { "ClientExists", clientNames.ContainsKey(clientId.ToLowerInvariant()) },
                        { "UserId", userId == Guid.Empty ? "" : userId.ToString() },
                        { "UserName", (user?.GetValueOrDefault("Fullname")?.ToString() is { Length: > 0 } userName ? userName : user?.GetValueOrDefault("Username")?.ToString()) ?? "" },
                        { "UserEmail", user?.GetValueOrDefault("Email")?.ToString() ?? "" },
                        { "UserExists", user != null },
                        { "Scopes", userAndScopes.Skip(1).Select(s => s.ToLowerInvariant()).Distinct().ToList() }
                    });
                }
            }

            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(rows);
        }
        catch (TalteRexException exception)
        {
            // Workspace exceptions keep their own result, while any other exception is logged and
            // reported as DATA_NOT_VALID.
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[Error] {exception}");
            return ErrorCodes.Get().OAuth2().DATA_NOT_VALID.GetAPIResult();
        }
    }
}
