/*
 * Gives a component a permission-checked outbound HTTP client. The four verb methods all funnel
 * into SendAsync. It runs the verify-context callback, checks the HTTP permission and resolves the
 * URL to an absolute http(s) string. It then applies the standalone block, the global whitelist,
 * and the component's own API-base or URL whitelist before anything is sent. The request gets an
 * optional Bearer token from the incoming request, the caller's headers, and an instance token for
 * the API host. It goes out through one static HttpClient shared by every instance, and the whole
 * response comes back as status, raw bytes, text for text-like media types, and merged headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Helpers;
using TalteRex.Core.Installation;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Core.Internal;

/// <summary>
/// Permissions and the environment snapshot are read on every send, so each call is judged by the
/// values held by the objects passed in at construction.
/// </summary>
internal sealed class ComponentHttpClient(
    string componentCode,
    TalteRexComponentPermissions permissions,
    TalteRexEnvironmentSnapshot environmentSnapshot,
    IHttpContextAccessor httpContextAccessor,
    Action verifyContext) : IComponentHttpClient
{
    // Shared, long-lived client that rotates pooled connections periodically,
    // avoiding per-call HttpClientHandler churn.
    private static readonly HttpClient SharedClient = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
    });
    private readonly string _componentCode = componentCode;
    private readonly TalteRexComponentPermissions _permissions = permissions;
    private readonly TalteRexEnvironmentSnapshot _environmentSnapshot = environmentSnapshot;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly Action _verifyContext = verifyContext;

    public Task<HttpClientResponse> GetAsync(string url, bool includeJwt = false, IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        // GET and DELETE pass null content, so these requests never carry a body.
        return SendAsync(HttpMethod.Get, url, content: null, includeJwt, headers, cancellationToken);
    }

    public Task<HttpClientResponse> PostAsync(string url, HttpContent? content, bool includeJwt = false, IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Post, url, content, includeJwt, headers, cancellationToken);
    }

    public Task<HttpClientResponse> PutAsync(string url, HttpContent? content, bool includeJwt = false, IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Put, url, content, includeJwt, headers, cancellationToken);
    }

    public Task<HttpClientResponse> DeleteAsync(string url, bool includeJwt = false, IReadOnlyDictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Delete, url, content: null, includeJwt, headers, cancellationToken);
    }

    private async Task<HttpClientResponse> SendAsync(
        HttpMethod method,
        string url,
        HttpContent? content,
        bool includeJwt,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken cancellationToken)
    {
        // The callback runs before any permission or URL check, so if it throws, nothing else is
        // evaluated and no request is built.
        _verifyContext();

        if (!_permissions.CAN_HTTP)
        {
            throw new UnauthorizedAccessException($"Component '{_componentCode}' does not have HTTP permission.");
        }

        // ResolveRequestUrl throws for blank input, for non-http(s) or non-rooted relative URLs,
        // and for rooted paths when ALLOW_API_BASE_URL is off; every later check works on the
        // absolute string it returns.
        string requestUrl = ResolveRequestUrl(url);

        // Standalone mode blocks calls to the instance's API host. Checked
        // before the permission-based routing so nothing can open a path.
        if (StandaloneMode.IsActive && IsDorravelApiHost(requestUrl))
        {
            throw RegistryEndpoint.Blocked($"{_componentCode} HTTP {method} {requestUrl}", nameof(ComponentHttpClient));
        }

        // Global whitelist: when configured it bounds every component,
        // API-base-URL calls included.
        IReadOnlyList<string> globalAllowed = HttpUrlWhitelistMatcher.ParseGlobalAllowedUrls();
        // An empty global list means no global restriction, so the Count check skips the match
        // entirely.
        if (globalAllowed.Count > 0 && !HttpUrlWhitelistMatcher.IsAllowed(requestUrl, globalAllowed))
        {
            throw new UnauthorizedAccessException($"URL is not allowed by global HTTP whitelist: {requestUrl}");
        }

        bool isApiBaseUrlRequest = _permissions.ALLOW_API_BASE_URL && IsApiBaseUrlRequest(requestUrl);
        bool isAllowedUrl = _permissions.ALLOWED_HTTP_URLS.Count > 0 &&
                            HttpUrlWhitelistMatcher.IsAllowed(requestUrl, _permissions.ALLOWED_HTTP_URLS);

        if (!isApiBaseUrlRequest && !isAllowedUrl)
        {
            throw new UnauthorizedAccessException($"Component '{_componentCode}' is not allowed to call URL: {requestUrl}");
        }

        // Disposing the request also disposes any content attached to it, so content passed by a
        // caller cannot be reused after this call.
        using var request = new HttpRequestMessage(method, requestUrl);
        if (content is not null)
        {
            request.Content = content;
        }

        // When the incoming request has no Bearer token, the outgoing request simply goes without
        // an Authorization header.
        if (includeJwt)
        {
            string? accessToken = GetBearerTokenFromRequest();
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
        }

        // Headers are applied after the forwarded token, so a caller-supplied "Authorization:
        // Bearer …" replaces the token taken from the incoming request.
        ApplyHeaders(request, headers);

        // Instance token for calls to the API host, added alongside any
        // Authorization header.
        if (IsDorravelApiHost(requestUrl) && !string.IsNullOrWhiteSpace(_environmentSnapshot.InstanceJwt))
        {
            // The match is by host only, so any scheme, port or path on the API host receives the
            // instance token.
            request.Headers.TryAddWithoutValidation("X-OBROVIK-Token", _environmentSnapshot.InstanceJwt);
        }

        using HttpResponseMessage response = await SharedClient.SendAsync(request, cancellationToken);
        // The whole body is buffered into memory; both the raw bytes and the decoded text come
        // from this one read.
        byte[] contentBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        string contentText = GetTextContent(response, contentBytes);

        // Response and content headers are merged into one dictionary with case-insensitive keys,
        // and the status code is exposed as a plain int.
        return new HttpClientResponse
        {
            StatusCode = (int)response.StatusCode,
            Content = contentText,
            ContentBytes = contentBytes,
            IsSuccessStatusCode = response.IsSuccessStatusCode,
            Headers = response.Headers.Concat(response.Content.Headers)
                .ToDictionary(header => header.Key, header => header.Value, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Skips entries with a blank key or value. A Bearer Authorization value is parsed into the
    /// typed header, and everything else is added without header validation.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage request, IReadOnlyDictionary<string, string>? headers)
    {
        if (headers is null)
        {
            return;
        }

        foreach (KeyValuePair<string, string> header in headers)
        {
            if (string.IsNullOrWhiteSpace(header.Key) || string.IsNullOrWhiteSpace(header.Value))
            {
                continue;
            }

            if (string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase) &&
                header.Value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // Slicing from index 7 drops the 7-character "Bearer " prefix, so "Bearer  abc "
                // becomes "abc" after Trim.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", header.Value[7..].Trim());
                continue;
            }

            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
    }

    private string? GetBearerTokenFromRequest()
    {
        // Outside an HTTP request HttpContext is null, which makes authorization null, so the
        // method returns null.
        string? authorization = _httpContextAccessor.HttpContext?.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(authorization))
        {
            return null;
        }

        const string prefix = "Bearer ";
        if (authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            // The prefix match ignores case, so "bearer xyz" yields "xyz". Other schemes such as
            // Basic return null and are never forwarded.
            return authorization[prefix.Length..].Trim();
        }

        return null;
    }

    private string ResolveRequestUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new ArgumentException("URL cannot be empty.", nameof(url));
        }

        string normalizedUrl = url.Trim();

        // A leading "/" marks a path relative to the runtime API base URL, which needs
        // ALLOW_API_BASE_URL and a valid absolute http(s) base.
        if (normalizedUrl.StartsWith("/", StringComparison.Ordinal))
        {
            if (!_permissions.ALLOW_API_BASE_URL)
            {
                throw new UnauthorizedAccessException($"Component '{_componentCode}' is not allowed to call the runtime API base URL.");
            }

            Uri baseApiUri;
            if (!Uri.TryCreate(_environmentSnapshot.ApiBaseUrl, UriKind.Absolute, out baseApiUri!) ||
                (baseApiUri.Scheme != Uri.UriSchemeHttp && baseApiUri.Scheme != Uri.UriSchemeHttps))
            {
                throw new InvalidOperationException("OBROVIK_API_BASE_URL is not configured as an absolute http(s) URL.");
            }

            return new Uri(baseApiUri, normalizedUrl).ToString();
        }

        Uri absoluteUri;
        if (Uri.TryCreate(normalizedUrl, UriKind.Absolute, out absoluteUri!) &&
            (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps))
        {
            // Absolute URLs with any other scheme, such as ftp or file, fall through to the
            // exception below.
            return absoluteUri.ToString();
        }

        throw new ArgumentException("URL must be an absolute http(s) URL or a rooted relative path starting with '/'.", nameof(url));
    }

    private bool IsApiBaseUrlRequest(string url)
    {
        Uri requestUri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out requestUri!))
        {
            return false;
        }

        Uri apiBaseUri;
        if (!Uri.TryCreate(_environmentSnapshot.ApiBaseUrl, UriKind.Absolute, out apiBaseUri!))
        {
            return false;
        }

        string normalizedRequestUrl = requestUri.ToString();
        string normalizedBaseUrl = apiBaseUri.ToString().TrimEnd('/');
        return string.Equals(normalizedRequestUrl.TrimEnd('/'), normalizedBaseUrl, StringComparison.OrdinalIgnoreCase) ||
               normalizedRequestUrl.StartsWith($"{normalizedBaseUrl}/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares hosts only, ignoring scheme, port and path. It returns false if either URL cannot
    /// be parsed, including when ApiBaseUrl is unset.
    /// </summary>
    private bool IsDorravelApiHost(string url)
    {
        Uri requestUri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out requestUri!))
        {
            return false;
        }

        Uri apiBaseUri;
        if (!Uri.TryCreate(_environmentSnapshot.ApiBaseUrl, UriKind.Absolute, out apiBaseUri!))
        {
            return false;
        }

        return string.Equals(requestUri.Host, apiBaseUri.Host, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetTextContent(HttpResponseMessage response, byte[] contentBytes)
    {
        if (contentBytes.Length == 0)
        {
            return string.Empty;
        }

        string? mediaType = response.Content.Headers.ContentType?.MediaType;
        bool isTextContent = string.IsNullOrWhiteSpace(mediaType) ||
            mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
            mediaType.Contains("json", StringComparison.OrdinalIgnoreCase) ||
            mediaType.Contains("xml", StringComparison.OrdinalIgnoreCase) ||
            mediaType.Contains("javascript", StringComparison.OrdinalIgnoreCase);

        return isTextContent ? Encoding.UTF8.GetString(contentBytes) : string.Empty;
    }
}
