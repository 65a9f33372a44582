/*
 * Expires an auth cookie by writing one Set-Cookie header per candidate domain, because a
 * Domain-scoped cookie is only removed by an expiry that carries the same domain.
 */
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.Authentication.Identity.Helpers;

/// <summary>Clears auth cookies on logout / refresh-token reset.</summary>
internal static class AuthCookieClearHelper
{
    private const string CookieExpires = "Thu, 01 Jan 1970 00:00:00 GMT";

    public static void ClearAuthCookie(HttpContext httpContext, string cookieName, IComponentEnvironmentContext environment)
    {
        foreach (string? domain in AuthCookieDomainHelper.GetAuthCookieDomainsToClear(environment))
        {
            ExpireAuthCookie(httpContext, cookieName, domain);
        }
    }

    public static void ExpireAuthCookie(HttpContext httpContext, string cookieName, string? domain)
    {
        // An empty value with a past expiry tells the browser to delete the cookie. The browser
        // only matches the cookie when name, domain and path all agree.
        List<string> parts = [
            $"{cookieName}=",
            $"expires={CookieExpires}",
            "path=/",
            "secure",
            "httponly",
            "samesite=none"
        ];

        if (!string.IsNullOrEmpty(domain))
        {
            parts.Add($"domain={domain}");
        }

        // Appended rather than set, so each domain in the loop adds its own header instead of
        // replacing the previous one.
        httpContext.Response.Headers.Append("Set-Cookie", string.Join("; ", parts));
    }
}
