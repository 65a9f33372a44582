/*
 * Works out the Domain attribute for auth cookies, and the set of domains to sweep on logout. An
 * instance entitlement gates ResolveAuthCookieDomainAsync. When the entitlement allows it, the
 * method prefers an environment override and otherwise falls back to the host of the base URL.
 * Both paths pass through NormalizeCookieDomain, which yields either a leading-dot domain or null
 * for a host-only cookie. GetAuthCookieDomainsToClear uses the same normalization, so logout
 * reaches every scope a cookie could have been issued with.
 */
using TalteRex.Abstractions.Core;
using System.Net;
using System.Net.Sockets;

namespace TalteRex.Plugin.Authentication.Identity.Helpers;

/// <summary>
/// Resolves where auth cookies should be scoped. Requires tenant entitlement OBROVIK_CUSTOM_COOKIE_DOMAIN_ALLOWED.
/// Optional: OBROVIK_INSTANCE_CUSTOM_COOKIE_DOMAIN, else derived from OBROVIK_BASE_URL.
/// </summary>
internal static class AuthCookieDomainHelper
{
    public static async Task<string?> ResolveAuthCookieDomainAsync(IHWSEntitlements entitlements, IComponentEnvironmentContext environment)
    {
        if (!await IsCustomCookieDomainAllowedAsync(entitlements).ConfigureAwait(false))
        {
            // Null means no Domain attribute is sent, so the cookie stays host-only while the
            // entitlement is off.
            return null;
        }

        string? custom = environment.GetEnv("OBROVIK_INSTANCE_CUSTOM_COOKIE_DOMAIN");
        if (!string.IsNullOrWhiteSpace(custom))
        {
            return NormalizeCookieDomain(custom);
        }

        return ExtractCookieDomainFromBaseUrl(environment.GetEnv("OBROVIK_BASE_URL"));
    }

    public static async Task<bool> IsCustomCookieDomainAllowedAsync(IHWSEntitlements entitlements)
    {
        var entitlement = await entitlements.GetInstanceEntitlementByCode("OBROVIK_CUSTOM_COOKIE_DOMAIN_ALLOWED").ConfigureAwait(false);
        // A missing entitlement gives a null value, which IsTruthy treats as false.
        return IsTruthy(entitlement?.Value);
    }

    /// <summary>Domains considered when clearing cookies on logout (current derived domain, env domain, and root parent domains).</summary>
    public static IEnumerable<string?> GetAuthCookieDomainsToClear(IComponentEnvironmentContext environment)
    {
        // Null comes first, for the host-only cookie. Both dotted and bare forms of each domain
        // follow, so every Domain variant a cookie might carry gets expired.
        yield return null;
        yield return ".dorravel.com";
        yield return "dorravel.com";

        string? custom = NormalizeCookieDomain(environment.GetEnv("OBROVIK_INSTANCE_CUSTOM_COOKIE_DOMAIN"));
        if (!string.IsNullOrEmpty(custom))
        {
            yield return custom;
            yield return custom.TrimStart('.');
        }

        string? fromBase = ExtractCookieDomainFromBaseUrl(environment.GetEnv("OBROVIK_BASE_URL"));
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

        string trimmed = baseUrl.Trim();
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "http://" + trimmed;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri) || string.IsNullOrWhiteSpace(uri.Host))
        {
            // Input that cannot be parsed is still normalized as if it were a host.
            return NormalizeCookieDomain(baseUrl);
        }

        return NormalizeCookieDomain(uri.Host);
    }

    /// <summary>Returns a Domain attribute value (e.g. .foo.com) or null for host-only cookies.</summary>
    public static string? NormalizeCookieDomain(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string host = raw.Trim();
        if (host.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(host, UriKind.Absolute, out Uri? uri) && !string.IsNullOrWhiteSpace(uri.Host))
        {
            host = uri.Host;
        }

        // Strips a port, so host:8443 becomes host. A ']' marks a bracketed IPv6 literal, whose
        // colons are not a port, so that input is left unchanged.
        int colon = host.IndexOf(':');
        if (colon > 0 && host.IndexOf(']') < 0)
        {
            host = host[..colon];
        }

        host = host.Trim().Trim('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(host))
        {
            return null;
        }

        if (IsHostOnlyCookieHost(host))
        {
            return null;
        }

        return "." + host.TrimStart('.');
    }

    private static bool IsHostOnlyCookieHost(string host)
    {
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any parsed IPv4 or IPv6 address counts as host-only, so an IP address never gets a
        // Domain attribute.
        if (IPAddress.TryParse(host, out IPAddress? ip))
        {
            return ip.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6;
        }

        // A single-label name, such as an intranet host, also stays host-only.
        return !host.Contains('.', StringComparison.Ordinal);
    }

    private static bool IsTruthy(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string normalized = value.Trim();
        // Accepts true, 1 or yes in any letter case after trimming; everything else, including
        // null, is false.
        return normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("1", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }
}
