/*
 * Builds and checks lowercase "resource:action" scope strings for claims-based principals, and
 * keeps no state between calls. FormatScope produces the canonical form. GetScopes turns a
 * principal's scope claim into a case-insensitive set, and HasScope tests one required scope
 * against such a set, also accepting a global "*" or a per-resource "resource:*" grant.
 * IsOAuth2Principal works on its own and decides whether an authenticated principal arrived
 * through OAuth2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace TalteRex.Abstractions.Providers.OAuth2
{
    public static class ActionScopeHelper
    {
        /// <summary>
        /// Returns an empty string when either part is null or blank. For example, (" Orders ",
        /// "Read") gives "orders:read".
        /// </summary>
        public static string FormatScope(string resourceName, string actionName)
        {
            if (string.IsNullOrWhiteSpace(resourceName) || string.IsNullOrWhiteSpace(actionName))
            {
                return string.Empty;
            }

            return $"{resourceName.Trim()}:{actionName.Trim()}".ToLowerInvariant();
        }

        public static bool IsOAuth2Principal(this ClaimsPrincipal user)
        {
            if (user?.Identity == null || !user.Identity.IsAuthenticated)
            {
                return false;
            }

            var authenticationType = user.Identity.AuthenticationType;
            // An "OAuth2" authentication type is enough, in any casing; otherwise the method falls
            // back to a TokenSource claim whose value is "oauth2".
            if (string.Equals(authenticationType, "OAuth2", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return user.Claims.Any(c =>
                c.Type.Equals("TokenSource", StringComparison.OrdinalIgnoreCase)
                && c.Value.Equals("oauth2", StringComparison.OrdinalIgnoreCase));
        }

        public static HashSet<string> GetScopes(ClaimsPrincipal user)
        {
            var scopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (user == null)
            {
                return scopes;
            }

            // Only the first matching claim in claim order is used. The Contains test also accepts
            // any claim type that has "scope" anywhere in its name.
            var claim = user.Claims.FirstOrDefault(c =>
                c.Type.Equals("Scope", StringComparison.OrdinalIgnoreCase)
                || c.Type.Contains("scope", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(claim?.Value))
            {
                return scopes;
            }

            // Splits on spaces only and drops empty entries. Entries are trimmed and lowercased,
            // so "Read  WRITE read" yields {read, write}.
            foreach (var value in claim.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                scopes.Add(value.Trim().ToLowerInvariant());
            }

            return scopes;
        }

        public static bool HasScope(IEnumerable<string> grantedScopes, string requiredScope)
        {
            // A blank required scope counts as granted.
            if (string.IsNullOrWhiteSpace(requiredScope))
            {
                return true;
            }

            // A HashSet passed in is used as it is, with its own comparer. Any other sequence is
            // copied into a case-insensitive set, and null becomes an empty set.
            var set = grantedScopes as HashSet<string>
                      ?? new HashSet<string>(grantedScopes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            var normalizedRequired = requiredScope.Trim().ToLowerInvariant();
            if (set.Contains("*") || set.Contains(normalizedRequired))
            {
                return true;
            }

            var colonIndex = normalizedRequired.IndexOf(':');
            // Requires the colon to be past the first character, so ":read" gets no wildcard
            // check. For example, "orders:read" also checks "orders:*".
            if (colonIndex > 0)
            {
                var wildcard = $"{normalizedRequired[..colonIndex]}:*";
                if (set.Contains(wildcard))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
