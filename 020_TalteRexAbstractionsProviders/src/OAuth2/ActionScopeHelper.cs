/*
 * Builds and checks resource:action scope strings for a principal. FormatScope produces a required
 * scope, GetScopes reads the granted scopes from claims, and HasScope matches them, honouring *
 * and resource:* wildcards, all without regard to case.
 */
using System.Security.Claims;

namespace TalteRex.Abstractions.Providers.OAuth2;

public static class ActionScopeHelper
{
    /// <summary>
    /// Returns an empty string when either part is blank; e.g. " Files " and "Read" give
    /// files:read.
    /// </summary>
    public static string FormatScope(string resourceName, string actionName)
    {
        if (string.IsNullOrWhiteSpace(resourceName) || string.IsNullOrWhiteSpace(actionName))
        {
            return string.Empty;
        }

        return $"{resourceName.Trim()}:{actionName.Trim()}".ToLowerInvariant();
    }

    /// <summary>
    /// Requires an authenticated identity, then accepts either authentication type OAuth2 or a
    /// TokenSource claim valued oauth2, ignoring case in both.
    /// </summary>
    public static bool IsOAuth2Principal(ClaimsPrincipal? user)
    {
        if (user?.Identity == null || !user.Identity.IsAuthenticated)
        {
            return false;
        }

        if (string.Equals(user.Identity.AuthenticationType, "OAuth2", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return user.Claims.Any(c =>
            c.Type.Equals("TokenSource", StringComparison.OrdinalIgnoreCase)
            && c.Value.Equals("oauth2", StringComparison.OrdinalIgnoreCase));
    }

    public static HashSet<string> GetScopes(ClaimsPrincipal? user)
    {
        var scopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (user == null)
        {
            return scopes;
        }

        // Only the first claim whose type contains scope is read, so scopes spread over several
        // claims are not merged; e.g. "Files:Read  docs:*" yields files:read and docs:*.
        var scopeClaim = user.Claims.FirstOrDefault(c =>
            c.Type.Equals("Scope", StringComparison.OrdinalIgnoreCase)
            || c.Type.Contains("scope", StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrWhiteSpace(scopeClaim?.Value))
        {
            return scopes;
        }

        foreach (var scope in scopeClaim.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            scopes.Add(scope.Trim().ToLowerInvariant());
        }

        return scopes;
    }

    /// <summary>
    /// A blank required scope always passes. For files:read the check succeeds on *, files:read or
    /// files:*, while a target with no colon, or one that starts with a colon, is only tested
    /// against the first two.
    /// </summary>
    public static bool HasScope(IEnumerable<string> grantedScopes, string requiredScope)
    {
        if (string.IsNullOrWhiteSpace(requiredScope))
        {
            return true;
        }

        var granted = grantedScopes as HashSet<string> ?? new HashSet<string>(grantedScopes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var target = requiredScope.Trim().ToLowerInvariant();

        if (granted.Contains("*") || granted.Contains(target))
        {
            return true;
        }

        var separatorIndex = target.IndexOf(':');
        if (separatorIndex > 0)
        {
            var resourceWildcard = $"{target[..separatorIndex]}:*";
            if (granted.Contains(resourceWildcard))
            {
                return true;
            }
        }

        return false;
    }
}
