using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.Authentication.Identity.Helpers;

/// <summary>
/// Clears the JWT auth cookie on all plausible instance domains.
/// Cookies set without a Domain attribute are host-only and never get deleted
/// when the new request host (e.g. descriptive-label.workspace.dorravel.com)
/// does not match the issued host (e.g. workspace.dorravel.com).
/// </summary>
internal static class AuthCookieClearHelper
{
    private const string CookieExpires = "Thu, 01 Jan 1970 00:00:00 GMT";

    public static void ClearAuthCookie(
        HttpContext httpContext,
        string cookieName,
        IComponentEnvironmentContext environment)
    {
        foreach (var domain in AuthCookieDomainHelper.GetAuthCookieDomainsToClear(environment))
        {
            ExpireAuthCookie(httpContext, cookieName, domain);
        }
    }

    public static void ExpireAuthCookie(
        HttpContext httpContext,
        string cookieName,
        string? domain)
    {
        var parts = new List<string>
        {
            $"{cookieName}=",
            $"expires={CookieExpires}",
            "path=/",
            "secure",
            "httponly",
            "samesite=none",
        };

        if (!string.IsNullOrEmpty(domain))
        {
            parts.Add($"domain={domain}");
        }

        httpContext.Response.Headers.Append("Set-Cookie", string.Join("; ", parts));
    }
}
