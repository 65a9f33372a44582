/*
 * Decides whether an absolute URL is allowed by a list of patterns, which can come from the
 * OBROVIK_HTTP_ALLOWED_URLS environment variable split on commas, semicolons or newlines.
 */
namespace TalteRex.Core.Helpers;

internal static class HttpUrlWhitelistMatcher
{
    public static bool IsAllowed(string url, IEnumerable<string> allowedPatterns)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target))
        {
            return false;
        }

        foreach (var pattern in allowedPatterns)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                continue;
            }

            if (Matches(target, pattern.Trim()))
            {
                return true;
            }
        }

        return false;
    }

    public static IReadOnlyList<string> ParseGlobalAllowedUrls()
    {
        var raw = Environment.GetEnvironmentVariable("OBROVIK_HTTP_ALLOWED_URLS");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        return raw
            .Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
    }

    private static bool Matches(Uri uri, string pattern)
    {
        // The comparison uses the Uri's normalized text, so a bare host gains a trailing slash and
        // an exact pattern written without it won't match.
        var normalized = uri.ToString();
        if (pattern.EndsWith('*'))
        {
            // The trailing star is dropped and the rest is a case-insensitive prefix, so a lone
            // "*" allows every URL.
            var prefix = pattern[..^1];
            return normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(normalized, pattern, StringComparison.OrdinalIgnoreCase);
    }
}
