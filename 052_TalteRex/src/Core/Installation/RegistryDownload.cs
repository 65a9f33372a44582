/*
 * Builds registry download requests and verifies downloaded files by SHA-256. CreateRequest runs
 * the standalone guard first, then attaches the instance token only when the request URL's host
 * matches the API base URL's host. VerifyFileHashAsync returns a message on mismatch, which
 * callers turn into an exception.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace TalteRex.Core.Installation;

/// <summary>
/// Shared pieces of the registry download paths, so the instance JWT never reaches a
/// presigned storage URL: the registry 302s requests to storage, and the storage
/// backends reject requests carrying two auth mechanisms — so the token travels only
/// to the API host and is withheld, by construction, on the storage hop.
/// </summary>
internal static class RegistryDownload
{
    public static HttpRequestMessage CreateRequest(string url, string apiBaseUrl, string? instanceJwt)
    {
        // Standalone mode forbids registry downloads under the provider-offline rule.
        RegistryEndpoint.EnsureAllowed();

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The Accept header asks for the zip rather than a JSON response.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/zip"));

        // The host comparison ignores scheme and port; if either URL is not absolute, IsApiHost is
        // false and no token is sent.
        if (!string.IsNullOrWhiteSpace(instanceJwt) && IsApiHost(url, apiBaseUrl))
        {
            request.Headers.TryAddWithoutValidation("X-OBROVIK-Token", instanceJwt);
        }

        return request;
    }

    /// <summary>
    /// Hex SHA-256 of a file compared against the expected digest. Returns an
    /// explanation on mismatch, null on a match or when no expected hash exists.
    /// </summary>
    public static async Task<string?> VerifyFileHashAsync(string path, string? expectedFileHash)
    {
        if (string.IsNullOrWhiteSpace(expectedFileHash))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case and trims the
        // expected value; the message shows both digests lowercased.
        var actualFileHash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        return string.Equals(actualFileHash, expectedFileHash.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : $"SHA-256 mismatch: expected {expectedFileHash.Trim().ToLowerInvariant()}, got {actualFileHash.ToLowerInvariant()}.";
    }

    private static bool IsApiHost(string url, string apiBaseUrl)
        => Uri.TryCreate(url, UriKind.Absolute, out var request)
        && Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var registry)
        && string.Equals(request.Host, registry.Host, StringComparison.OrdinalIgnoreCase);
}
