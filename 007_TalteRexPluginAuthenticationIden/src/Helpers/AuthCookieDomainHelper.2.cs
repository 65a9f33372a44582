/*
 * Works out the parent domain that the workspace auth cookie is scoped to, and every domain
 * variant that must be expired on sign-out. ResolveAuthCookieDomainAsync first checks an instance
 * entitlement, then prefers the custom cookie-domain variable over the host of the base URL. Both
 * values pass through NormalizeCookieDomain, which reduces any input to a lowercase host with a
 * leading dot, or to null. GetAuthCookieDomainsToClear ignores the entitlement and lists each form
 * for AuthCookieClearHelper to expire.
 */
using System.Net;
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Authentication.Identity.Helpers;

/// <summary>
/// Resolves the instance hostname used for the workspace auth cookie domain.
/// </summary>
internal static class AuthCookieDomainHelper
{
    public static async Task<string?> ResolveAuthCookieDomainAsync(
        IHWSEntitlements entitlements,
        IComponentEnvironmentContext environment)
    {
        // Without the entitlement the result is null, whatever variables are configured.
        if (!await IsCustomCookieDomainAllowedAsync(entitlements).ConfigureAwait(false))
        {
            return null;
        }

        // A non-blank custom domain wins over the base URL, and a blank one falls through to it.
        var customCookieDomain = environment.GetEnv("OBROVIK_INSTANCE_CUSTOM_COOKIE_DOMAIN");
        if (!string.IsNullOrWhiteSpace(customCookieDomain))
        {
            return NormalizeCookieDomain(customCookieDomain);
        }

        var baseUrl = environment.GetEnv("OBROVIK_BASE_URL");
        return ExtractCookieDomainFromBaseUrl(baseUrl);
    }

    /// <summary>
    /// A missing entitlement gives a null value, and that, like any value outside the truthy set,
    /// yields false.
    /// </summary>
    public static async Task<bool> IsCustomCookieDomainAllowedAsync(IHWSEntitlements entitlements)
    {
        var entitlement = await entitlements
            .GetInstanceEntitlementByCode("OBROVIK_CUSTOM_COOKIE_DOMAIN_ALLOWED")
            .ConfigureAwait(false);

        return IsTruthy(entitlement?.Value);
    }

    /// <summary>
    /// Every domain variant we might previously have used when issuing this cookie.
    /// </summary>
    public static IEnumerable<string?> GetAuthCookieDomainsToClear(IComponentEnvironmentContext environment)
    {
        // Null comes first so that ExpireAuthCookie omits the Domain attribute, which matches a
        // host-only cookie on the current request host.
        yield return null;

        yield return ".dorravel.com";
        yield return "dorravel.com";

        // The custom and base-URL forms are each yielded with and without the leading dot. Repeats
        // across groups are not removed, so one variant may be expired more than once.
        var custom = NormalizeCookieDomain(environment.GetEnv("OBROVIK_INSTANCE_CUSTOM_COOKIE_DOMAIN"));
        if (!string.IsNullOrEmpty(custom))
        {
            yield return custom;
            yield return custom.TrimStart('.');
        }

        var fromBase = ExtractCookieDomainFromBaseUrl(environment.GetEnv("OBROVIK_BASE_URL"));
        if (!string.IsNullOrEmpty(fromBase))
        {
            yield return fromBase;
            yield return fromBase.TrimStart('.');
        }
    }

    public static string? ExtractCookieDomainFromBaseUrl(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        var value = baseUrl.Trim();
        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "http://" + value;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
        {
            // When the value cannot be parsed as a URI, the raw input is normalized instead.
            return NormalizeCookieDomain(baseUrl);
        }

        return NormalizeCookieDomain(uri.Host);
    }

    public static string? NormalizeCookieDomain(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var value = raw.Trim();

        if (value.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host))
        {
            value = uri.Host;
        }

        // This strips a port, such as the ":8443" in "a.b.c:8443". A value containing ']', as a
        // bracketed IPv6 address does, is left whole, and a colon at index 0 is not treated as a
        // port.
        var colon = value.IndexOf(':');
        if (colon > 0 && value.IndexOf(']') < 0)
        {
            value = value[..colon];
        }

        // Dots are trimmed here so that an input such as ".App.Corp.Lan." ends up as
        // ".app.corp.lan", with exactly one leading dot.
        value = value.Trim().Trim('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // "localhost", IP literals and single-label hosts yield null, because a Domain attribute
        // cannot scope a cookie to them.
        if (IsHostOnlyCookieHost(value))
        {
            return null;
        }

        return "." + value.TrimStart('.');
    }

    private static bool IsHostOnlyCookieHost(string host)
    {
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (IPAddress.TryParse(host, out var ip))
        {
            return ip.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork
                or System.Net.Sockets.AddressFamily.InterNetworkV6;
        }

        // A host with no dot, such as an intranet machine name, counts as host-only.
        return !host.Contains('.', StringComparison.Ordinal);
    }

    private static bool IsTruthy(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        // The accepted values are "true", "1" and "yes", matched ignoring case and surrounding
        // whitespace.
        return normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("1", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }
}
