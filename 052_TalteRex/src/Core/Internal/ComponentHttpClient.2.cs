/*
 * Gives a component an outbound HTTP client guarded by its permissions. Each public verb funnels
 * into SendAsync. SendAsync verifies that the owning context is still registered, requires
 * CAN_HTTP, and resolves the URL, joining rooted paths onto the API base URL. It then applies two
 * allow-list layers: a global list that every URL must match whenever the list is non-empty, and
 * the component's own rule. That rule requires the URL to fall under the API base URL with
 * ALLOW_API_BASE_URL set, or to match ALLOWED_HTTP_URLS. Only after these checks are headers
 * attached, the request sent on a new HttpClient, and the full body buffered into an
 * HttpClientResponse.
 */
using System.Net.Http.Headers;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Helpers;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Core.Internal;

internal sealed class ComponentHttpClient : IComponentHttpClient
{
    private readonly string _componentCode;
    private readonly TalteRexComponentPermissions _permissions;
    private readonly TalteRexEnvironmentSnapshot _environmentSnapshot;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Callback from the owning context that throws once that context is no longer registered.
    /// </summary>
    private readonly Action _verifyContext;

    public ComponentHttpClient(
        string componentCode,
        TalteRexComponentPermissions permissions,
        TalteRexEnvironmentSnapshot environmentSnapshot,
        IHttpContextAccessor httpContextAccessor,
        Action verifyContext
    )
    {
        _componentCode = componentCode;
        _permissions = permissions;
        _environmentSnapshot = environmentSnapshot;
        _httpContextAccessor = httpContextAccessor;
        _verifyContext = verifyContext;
    }

    public Task<HttpClientResponse> GetAsync(
        string url,
        bool includeJwt = false,
        IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default
    )
    {
        return SendAsync(HttpMethod.Get, url, null, includeJwt, headers, cancellationToken);
    }

    public Task<HttpClientResponse> PostAsync(
        string url,
        HttpContent content,
        bool includeJwt = false,
        IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default
    )
    {
        return SendAsync(HttpMethod.Post, url, content, includeJwt, headers, cancellationToken);
    }

    public Task<HttpClientResponse> PutAsync(
        string url,
        HttpContent content,
        bool includeJwt = false,
        IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default
    )
    {
        return SendAsync(HttpMethod.Put, url, content, includeJwt, headers, cancellationToken);
    }

    public Task<HttpClientResponse> DeleteAsync(
        string url,
        bool includeJwt = false,
        IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default
    )
    {
        return SendAsync(HttpMethod.Delete, url, null, includeJwt, headers, cancellationToken);
    }

    private async Task<HttpClientResponse> SendAsync(
        HttpMethod method,
        string url,
        HttpContent? content,
        bool includeJwt,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken cancellationToken
    )
    {
        // Runs before any permission check, so an unregistered context fails with the context
        // error whatever its permissions.
        _verifyContext();

        if (!_permissions.CAN_HTTP)
            throw new UnauthorizedAccessException(
                $"Component '{_componentCode}' does not have HTTP permission."
            );

        // This call can already throw: for a blank URL, a non-http(s) absolute URL, or a rooted
        // path when ALLOW_API_BASE_URL is off.
        var resolvedUrl = ResolveRequestUrl(url);

        // Platform-wide ceiling: if the global allow-list is non-empty, the resolved URL
        // must match at least one entry regardless of the component's own permissions.
        var globalAllowed = HttpUrlWhitelistMatcher.ParseGlobalAllowedUrls();
        if (globalAllowed.Count > 0 && !HttpUrlWhitelistMatcher.IsAllowed(resolvedUrl, globalAllowed))
            throw new UnauthorizedAccessException(
                $"URL is not allowed by global HTTP whitelist: {resolvedUrl}"
            );

        var callerAllowsApiBase =
            _permissions.ALLOW_API_BASE_URL && IsApiBaseUrlRequest(resolvedUrl);
        // An empty ALLOWED_HTTP_URLS allows nothing by itself. If neither component rule passes,
        // the call is refused even when the global list matched.
        var callerPatternsAllowUrl =
            _permissions.ALLOWED_HTTP_URLS.Count > 0
            && HttpUrlWhitelistMatcher.IsAllowed(resolvedUrl, _permissions.ALLOWED_HTTP_URLS);

        if (!callerAllowsApiBase && !callerPatternsAllowUrl)
            throw new UnauthorizedAccessException(
                $"Component '{_componentCode}' is not allowed to call URL: {resolvedUrl}"
            );

        using var request = new HttpRequestMessage(method, resolvedUrl);
        // The caller's content is disposed together with the request when this method ends, so it
        // cannot be reused for another call.
        if (content != null)
            request.Content = content;

        if (includeJwt)
        {
            // Forwards the Bearer token of the incoming request, if any. No token is added when
            // there is no current HttpContext or the incoming header uses another scheme.
            var jwt = GetBearerTokenFromRequest();
            if (!string.IsNullOrWhiteSpace(jwt))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        }

        // Headers are applied after the forwarded JWT, so a caller-supplied "Authorization: Bearer
        // ..." header replaces it.
        ApplyHeaders(request, headers);
        // The instance token goes to any URL whose host equals the API base URL's host, whatever
        // its scheme, port or path.
        if (IsDorravelApiHost(resolvedUrl) && !string.IsNullOrWhiteSpace(_environmentSnapshot.InstanceJwt))
            request.Headers.TryAddWithoutValidation("X-OBROVIK-Token", _environmentSnapshot.InstanceJwt);

        using var client = new HttpClient();
        using var response = await client.SendAsync(request, cancellationToken);
        // The whole body is read into memory for every content type. Only textual types are also
        // decoded into Content.
        var contentBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var contentText = GetTextContent(response, contentBytes);

        return new HttpClientResponse
        {
            StatusCode = (int)response.StatusCode,
            Content = contentText,
            ContentBytes = contentBytes,
            IsSuccessStatusCode = response.IsSuccessStatusCode,
            Headers = response.Headers
                .Concat(response.Content.Headers)
                .ToDictionary(header => header.Key, header => header.Value, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Blank keys or values are skipped. An Authorization header starting with "Bearer " is parsed
    /// into the typed header, so "Bearer  abc " becomes token "abc". Authorization headers with
    /// other schemes are added unparsed.
    /// </summary>
    private static void ApplyHeaders(
        HttpRequestMessage request,
        IReadOnlyDictionary<string, string>? headers
    )
    {
        if (headers == null)
            return;

        foreach (var header in headers)
        {
            if (string.IsNullOrWhiteSpace(header.Key) || string.IsNullOrWhiteSpace(header.Value))
                continue;

            if (
                string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase)
                && header.Value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            )
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer",
                    header.Value["Bearer ".Length..].Trim()
                );
                continue;
            }

            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
    }

    /// <summary>
    /// Returns the text after "Bearer ", trimmed, or null when the header is absent, blank or uses
    /// another scheme.
    /// </summary>
    private string? GetBearerTokenFromRequest()
    {
        var header = _httpContextAccessor.HttpContext?.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
            return null;

        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return header["Bearer ".Length..].Trim();

        return null;
    }

    /// <summary>
    /// A rooted path replaces the base URL's path rather than appending to it. With a base whose
    /// path is "/v2/", the path "/items" resolves to "/items" at the base's host.
    /// </summary>
    private string ResolveRequestUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("URL cannot be empty.", nameof(url));

        var trimmedUrl = url.Trim();
        if (trimmedUrl.StartsWith("/", StringComparison.Ordinal))
        {
            if (!_permissions.ALLOW_API_BASE_URL)
                throw new UnauthorizedAccessException(
                    $"Component '{_componentCode}' is not allowed to call the runtime API base URL."
                );

            if (
                !Uri.TryCreate(
                    _environmentSnapshot.ApiBaseUrl,
                    UriKind.Absolute,
                    out var baseUri
                )
                || (
                    baseUri.Scheme != Uri.UriSchemeHttp
                    && baseUri.Scheme != Uri.UriSchemeHttps
                )
            )
            {
                throw new InvalidOperationException(
                    "OBROVIK_API_BASE_URL is not configured as an absolute http(s) URL."
                );
            }

            return new Uri(baseUri, trimmedUrl).ToString();
        }

        // Relative paths without a leading '/', and absolute URLs with other schemes such as ftp,
        // fall through to the ArgumentException below.
        if (
            Uri.TryCreate(trimmedUrl, UriKind.Absolute, out var parsedUri)
            && (
                parsedUri.Scheme == Uri.UriSchemeHttp
                || parsedUri.Scheme == Uri.UriSchemeHttps
            )
        )
        {
            return parsedUri.ToString();
        }

        throw new ArgumentException(
            "URL must be an absolute http(s) URL or a rooted relative path starting with '/'.",
            nameof(url)
        );
    }

    /// <summary>
    /// The URL matches when it equals the base ignoring trailing slashes, or starts with the base
    /// plus '/'. A base ending in "/api" therefore matches "/api/x" but not "/apix".
    /// </summary>
    private bool IsApiBaseUrlRequest(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var requestUri))
            return false;

        if (!Uri.TryCreate(_environmentSnapshot.ApiBaseUrl, UriKind.Absolute, out var baseUri))
            return false;

        var requestText = requestUri.ToString();
        var baseText = baseUri.ToString().TrimEnd('/');

        return string.Equals(requestText.TrimEnd('/'), baseText, StringComparison.OrdinalIgnoreCase)
            || requestText.StartsWith(baseText + "/", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsDorravelApiHost(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var requestUri))
            return false;

        if (!Uri.TryCreate(_environmentSnapshot.ApiBaseUrl, UriKind.Absolute, out var baseUri))
            return false;

        // Only the host is compared, so a different port or scheme on the same host still counts.
        return string.Equals(requestUri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Textual types, or a missing content type, are decoded as UTF-8 whatever charset is declared.
    /// Other types yield an empty Content, while the bytes remain in ContentBytes.
    /// </summary>
    private static string GetTextContent(HttpResponseMessage response, byte[] contentBytes)
    {
        if (contentBytes.Length == 0)
            return string.Empty;

        var mediaType = response.Content.Headers.ContentType?.MediaType;
        if (
            string.IsNullOrWhiteSpace(mediaType)
            || mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
            || mediaType.Contains("json", StringComparison.OrdinalIgnoreCase)
            || mediaType.Contains("xml", StringComparison.OrdinalIgnoreCase)
            || mediaType.Contains("javascript", StringComparison.OrdinalIgnoreCase)
        )
        {
            return System.Text.Encoding.UTF8.GetString(contentBytes);
        }

        return string.Empty;
    }
}
