/*
 * Supplies the helpers the OAuth link provider uses while handling authorization and token
 * requests: loopback redirect comparison, recovery of a stored authorization-code configuration
 * from loosely typed results, PKCE S256 checking, scope tests and query-string trimming. A
 * caller's access token is first screened for shape, validity and expiry, and only then are its
 * token-type and user-id claims matched against the expected user. Role names come from two record
 * queries, user-to-role links and then all roles, which are joined in memory. Only token checking
 * and role lookup touch the shared component context and record access; the rest are pure static
 * functions.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using TalteRex.Abstractions.Providers.Authentication;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.Json;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace TalteRex.Plugin.OAuth2.OAuthLink;

public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
{
    // RFC 8252 compliant loopback comparison: ignore port (native clients often use
    // ephemeral ports), require scheme http/https, host 127.0.0.1 or [::1],
    // exact path.
    private static bool LoopbackRedirectUrisMatch(string requestUri, string registeredUri)
    {
        // Both strings must parse as absolute URIs; a relative or malformed one makes the pair
        // unequal rather than throwing.
        if (!Uri.TryCreate(requestUri, UriKind.Absolute, out var req)
            || !Uri.TryCreate(registeredUri, UriKind.Absolute, out var reg))
        {
            return false;
        }
        // Both sides must be loopback http(s), so a non-loopback registered URI never matches
        // through this relaxed rule.
        if (!IsLoopbackHttpUri(req) || !IsLoopbackHttpUri(reg))
        {
            return false;
        }
        return string.Equals(req.Scheme, reg.Scheme, StringComparison.OrdinalIgnoreCase)
               && LoopbackHostsMatch(req.Host, reg.Host)
               && string.Equals(req.AbsolutePath, reg.AbsolutePath, StringComparison.Ordinal);
    }

    private static bool IsLoopbackHttpUri(Uri uri)
    {
        // Only http and https, in any letter case, qualify; any other scheme returns false here.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return IsLoopbackHost(uri.Host);
    }

    private static bool IsLoopbackHost(string host)
    {
        // Uri.Host keeps IPv6 brackets, so [::1] arrives bracketed and is trimmed before
        // comparing; names such as localhost are not treated as loopback.
        if (string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var trimmed = host.Trim(new[] { '[', ']' });
        return string.Equals(trimmed, "::1", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LoopbackHostsMatch(string left, string right)
    {
        return string.Equals(
            NormalizeLoopbackHost(left),
            NormalizeLoopbackHost(right),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeLoopbackHost(string host)
    {
        return host.Trim(new[] { '[', ']' });
    }

    /// <summary>
    /// APIResult.Data must be OAuth2CodeConfig; direct cast fails when Data holds a JsonElement or object.
    /// </summary>
    private static OAuth2CodeConfig? ResolveCodeConfig(object? data)
    {
        // A value that already has the right type is returned unchanged, with no copying.
        if (data is OAuth2CodeConfig typed)
        {
            return typed;
        }
        // A wrapped result is unwrapped recursively; the reference check stops an APIResult whose
        // Data points at itself from recursing forever.
        if (data is APIResult nested)
        {
            if (!ReferenceEquals(nested.Data, data))
            {
                return ResolveCodeConfig(nested.Data);
            }
            return null;
        }
        if (data is null)
        {
            return null;
        }
        // Other shapes, such as a JsonElement or a dictionary, are round-tripped through JSON so
        // that matching property names fill the config; any serialization or conversion error
        // yields null instead of propagating.
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(data);
            return System.Text.Json.JsonSerializer.Deserialize<OAuth2CodeConfig>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// RFC 7636 section 4.6 S256 comparison without timing side channels.
    /// </summary>
    private static bool PkceS256Matches(string verifier, string storedChallenge)
    {
        // A SHA-256 digest is 32 bytes, which is 44 Base64 characters with one pad character, so a
        // computed challenge is always 43 characters after trimming.
        var computed = ComputeS256Challenge(verifier);
        var left = System.Text.Encoding.ASCII.GetBytes(computed);
        var right = System.Text.Encoding.ASCII.GetBytes(storedChallenge);
        // Differing lengths return early, and only equal-length contents go through the
        // constant-time comparison.
        if (left.Length != right.Length)
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(left, right);
    }

    private static string ComputeS256Challenge(string verifier)
    {
        // The verifier is hashed as ASCII and encoded as Base64url without padding: '=' is
        // trimmed, and '+' and '/' become '-' and '_'.
        var hash = SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier));
        return Convert.ToBase64String(hash)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static bool HasScope(string scopes, string scope)
    {
        if (string.IsNullOrWhiteSpace(scopes) || string.IsNullOrWhiteSpace(scope))
        {
            return false;
        }
        // Scopes are space-separated and compared ignoring case, so "read  write" with "WRITE" is
        // true; a blank list or a blank scope is always false.
        var parts = scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Any(s => string.Equals(s.Trim(), scope, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Removes a query parameter key (e.g. <c>code</c>) from a path/query blob. Keys without
    /// values (e.g. bare <c>scope</c>) are matched too.
    /// </summary>
    private static string StripQueryParam(string? queryParams, string name)
    {
        if (string.IsNullOrWhiteSpace(queryParams) || string.IsNullOrWhiteSpace(name))
        {
            return queryParams ?? "";
        }
        // Only the first '?' splits the path from the query; with no '?', or an empty query, the
        // input comes back untouched.
        var q = queryParams.IndexOf('?', StringComparison.Ordinal);
        var path = q >= 0 ? queryParams[..q] : queryParams;
        var qs = q >= 0 ? queryParams[(q + 1)..] : "";
        if (string.IsNullOrEmpty(qs))
        {
            return queryParams;
        }
        // A part is dropped when it equals the name or starts with the name plus '='. For the name
        // code, "/cb?code=abc&state=x&codex=1" becomes "/cb?state=x&codex=1", and empty segments
        // from "&&" vanish as well.
        var preserved = qs
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part =>
                !part.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(part, name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // If no part survives, the '?' is dropped and only the path is returned.
        return preserved.Count > 0 ? path + "?" + string.Join("&", preserved) : path;
    }

    private bool RequestTokensVerification(Guid? userId, string requestToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(requestToken))
            {
                return false;
            }
            // Reject non-JWT strings before JwtSecurityTokenHandler.ReadJwtToken.
            if (!OAuth2JWTHelper.LooksLikeJwt(requestToken))
            {
                return false;
            }
            // Validity is checked through the component context, and expiry and the user id are
            // checked before any claim is read, so a null or empty userId fails even for a good
            // token.
            if (!OAuth2JWTHelper.IsJWTValid(requestToken, _componentContext)
                || OAuth2JWTHelper.IsJWTExpired(requestToken)
                || userId == null
                || userId == Guid.Empty)
            {
                return false;
            }

            var jwtSecurityToken = new JwtSecurityTokenHandler().ReadJwtToken(requestToken);
            // Claim types are matched by substring, both the user-id and the token-type claim must
            // be present, and the first match of each is used.
            if (jwtSecurityToken?.Claims != null
                && jwtSecurityToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.UserId.ToString()))
                && jwtSecurityToken.Claims.Any(c =>
                       c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])))
            {
                var tokenClaimType = jwtSecurityToken.Claims.First(c =>
                    c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType])).Value;
                // The check passes only when the type claim equals JWTTokenTypes.request_token and the
                // user-id claim equals the Guid's string form, ignoring case.
                return !string.IsNullOrWhiteSpace(tokenClaimType)
                       && tokenClaimType == JWTTokenTypes.request_token.ToString()
                       && string.Equals(
                           userId.ToString(),
                           jwtSecurityToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.UserId.ToString()))
                               .Value,
                           StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }
        catch (Exception ex)
        {
            // Any parse or validation exception is written to the console and counts as a failed
            // check, so callers only ever see true or false.
            Console.WriteLine($"[OAuth2][RequestTokensVerification] failed: {ex.GetType().FullName}: {ex.Message}");
            return false;
        }
    }

    private async Task<List<string>> GetUserRoleNames(Guid userId)
    {
        // The root user gets the single name Root without any role table being read.
        if (_componentContext.Environment.IsRoot(userId))
        {
            return new List<string> { "Root" };
        }

        var filters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "User",
                Condition = AttributeCondition.Equal,
                Value = userId,
            },
        };

        // The first query fetches only the link rows whose User equals this id.
        var userRolesResult = await GetRecordsActionResult(
            "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES",
            filters,
            null);

        var userRoles =
            userRolesResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();

        // Role ids come from each row's Role value through ToString; a missing or unparsable value
        // becomes Guid.Empty and is filtered out, and duplicate ids collapse.
        var roleIds = userRoles
            .Select(x =>
            {
                if (!x.TryGetValue("Role", out var roleValue))
                {
                    return Guid.Empty;
                }
                return Guid.TryParse(roleValue?.ToString(), out var roleId) ? roleId : Guid.Empty;
            })
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        // With no linked roles, an empty list is returned and the second query is skipped.
        if (roleIds.Count == 0)
        {
            return new List<string>();
        }

        // The roles table is read without filters and joined to the collected ids in memory; a
        // result that is not a list yields an empty list.
        var rolesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", null, null);
        if (rolesResult.Data is not List<Dictionary<string, object>> roles)
        {
            return new List<string>();
        }

        return roles
            .Where(role =>
            {
                if (!role.TryGetValue("Id", out var idValue))
                {
                    return false;
                }
                return Guid.TryParse(idValue?.ToString(), out var roleId) && roleIds.Contains(roleId);
            })
            .Select(role =>
            {
                // Description is preferred over Name, and a role with neither is dropped. Names
                // are then deduplicated ignoring case with the first kept, so the descriptions
                // Admin and admin give one Admin.
                var description = role.TryGetValue("Description", out var descriptionValue)
                    ? descriptionValue?.ToString()
                    : null;
                if (!string.IsNullOrWhiteSpace(description))
                {
                    return description;
                }

                return role.TryGetValue("Name", out var nameValue)
                    ? nameValue?.ToString() ?? ""
                    : "";
            })
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsLegacyDefaultLogo(string? logo)
    {
        // True only for a non-blank logo that contains the fixed marker, compared ordinally and
        // case-sensitively; null or blank logos are never legacy.
        return !string.IsNullOrWhiteSpace(logo) && logo.Contains("EUgAAAEAAAABACAY", StringComparison.Ordinal);
    }
}
