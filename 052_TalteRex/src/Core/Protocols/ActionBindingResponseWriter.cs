/*
 * Turns an action's APIResult into an HTTP response according to the binding's ResponseMapping.
 * The mapping selects a file body or media redirect, a plain redirect, an HTML page, a bare JSON
 * payload, an empty reply, or, by default, the full JSON envelope. WriteAsync is the single entry
 * point. Each mapping-specific writer falls back to WriteJsonAsync when the result's Data does not
 * fit its shape, so a mismatch still reaches the client as a JSON envelope. Every JSON body first
 * passes through ErrorDisclosure.ForCaller, and its status comes from ResolveJsonStatusCode, which
 * checks a few exact codes before a coarse family classification. Media redirects with a known
 * expiry get cache headers that end a minute before that instant.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using FileContentResult = TalteRex.Abstractions.Providers.Media.FileContentResult;

namespace TalteRex.Core.Protocols;

internal sealed class ActionBindingResponseWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Preserve payload property casing from action methods.
        PropertyNamingPolicy = null,
    };

    // Content types that can run script in the browser. A workspace mofo
    // uploading HTML would otherwise become stored XSS on the workspace's own
    // origin via this endpoint. Svg is included deliberately: "image/svg+xml"
    // must go out as an attachment, never inline.
    private static readonly HashSet<string> ActiveContentTypes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "text/html",
            "application/xhtml+xml",
            "image/svg+xml",
            "text/xml",
            "application/xml",
            "text/javascript",
            "application/javascript",
            "application/x-javascript",
        };

    // Lifetime reported as the presigned URL minus this margin, so browsers
    // never trust a copy that is about expire at the S3 boundary.
    private static readonly TimeSpan PresignedExpiryMargin = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Dispatches on the binding's ResponseMapping, compared case-insensitively, and exactly one
    /// writer runs per request. A null or unrecognised mapping, such as "Json", falls through to
    /// the JSON envelope at the end.
    /// </summary>
    public async Task WriteAsync(
        HttpContext httpContext,
        RegisteredActionBinding registered,
        APIResult result
    )
    {
        var mapping = registered.Binding.ResponseMapping;

        if (string.Equals(mapping, "File", StringComparison.OrdinalIgnoreCase))
        {
            await WriteFileAsync(httpContext, registered, result);
            return;
        }

        if (string.Equals(mapping, "Redirect", StringComparison.OrdinalIgnoreCase))
        {
            await WriteRedirectAsync(httpContext, result);
            return;
        }

        if (string.Equals(mapping, "Html", StringComparison.OrdinalIgnoreCase))
        {
            await WriteHtmlAsync(httpContext, result);
            return;
        }

        if (string.Equals(mapping, "JsonData", StringComparison.OrdinalIgnoreCase))
        {
            await WriteJsonDataAsync(httpContext, result);
            return;
        }

        if (string.Equals(mapping, "NoContent", StringComparison.OrdinalIgnoreCase))
        {
            // NoContent writes no body even on failure, so the caller sees only 204 or 400 and no
            // error text.
            httpContext.Response.StatusCode = result.Success
                ? StatusCodes.Status204NoContent
                : StatusCodes.Status400BadRequest;
            return;
        }

        await WriteJsonAsync(httpContext, result);
    }

    // Interim download transport for the current Media object-store component.
    private static async Task WriteFileAsync(
        HttpContext httpContext,
        RegisteredActionBinding registered,
        APIResult result
    )
    {
        // Data of any other type, including null, is answered as MEDIA_NOT_FOUND, which
        // ResolveStatusFromErrorFamily turns into 404 through its _NOT_FOUND suffix.
        if (result.Data is not FileContentResult fileContent)
        {
            await WriteJsonAsync(httpContext, ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult(""));
            return;
        }

        // The component failed: forward its structured error as JSON rather
        // than serving a half-built body under a download MIME type.
        if (fileContent.APIResult is not null)
        {
            await WriteJsonAsync(httpContext, fileContent.APIResult);
            return;
        }

        // The outcomes are checked in a fixed order: error first, then inline bytes, then URL.
        // When bytes are present, a URL on the same result is ignored.
        if (fileContent.BytesResult is not null)
        {
            var fileName = fileContent.FileName;
            var contentType = fileContent.ContentType ?? string.Empty;

            // The type is guessed from the file name only when none was given. For example,
            // "report.pdf" resolves to application/pdf, while an unknown extension ends up as
            // application/octet-stream.
            if (string.IsNullOrWhiteSpace(contentType))
            {
                var contentTypeProvider = new FileExtensionContentTypeProvider();
                if (!contentTypeProvider.TryGetContentType(fileName, out contentType!))
                {
                    contentType = "application/octet-stream";
                }
            }

            // No MIME sniffing, and no active content ever delivered inline.
            var mediaType = contentType.Split(';')[0].Trim().ToLowerInvariant();
            // mediaType keeps only the part before any parameters, lower-cased, so "Text/HTML;
            // charset=utf-8" becomes "text/html" and is found in ActiveContentTypes. The
            // Content-Type header still receives the full contentType, parameters included.
            var isActiveContent = ActiveContentTypes.Contains(mediaType);

            httpContext.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // A PDF may render inline with its own scripts, but "sandbox"
            // cannot apply to a native plugin viewer (it strips the plugin),
            // so PDFs are the one exemption.
            if (mediaType != "application/pdf")
            {
                httpContext.Response.Headers["Content-Security-Policy"] = "sandbox";
            }

            // Active content must never render inline, whatever the caller
            // asked for.
            var contentDisposition = new ContentDispositionHeaderValue(isActiveContent ? "attachment" : "inline");
            // SetHttpFileName writes both the plain filename and the encoded filename* form, so
            // non-ASCII names still reach the browser.
            contentDisposition.SetHttpFileName(fileName);
            httpContext.Response.Headers["Content-Disposition"] = contentDisposition.ToString();
            httpContext.Response.ContentType = contentType;
            // Every header is set before this write because headers go out once the body starts.
            await httpContext.Response.Body.WriteAsync(fileContent.BytesResult);
            return;
        }

        if (!string.IsNullOrWhiteSpace(fileContent.UrlResult))
        {
            // Reached only when there is no error and no bytes, so UrlResult is non-blank here.
            var target = fileContent.UrlResult!;

            // Explicit provider expiry wins; otherwise read the lifetime off
            // an S3 presigned URL's own signature parameters ("lazy" mode).
            DateTimeOffset? expiresAt = fileContent.UrlExpiresAt?.ToUniversalTime();
            // A provider-supplied expiry is converted to UTC. URL parsing is tried only when none
            // was given, and it fails for relative URLs or for URLs lacking either signature
            // parameter.
            if (expiresAt is null && TryGetPresignedExpiry(target, out var parsedExpiry))
            {
                expiresAt = parsedExpiry;
            }

            // With an expiry the redirect is a temporary 302 carrying the cache headers from
            // WriteRedirectExpiry. Without one it is sent as a temporary 302 without those cache
            // headers.
            if (expiresAt is { } expiry)
            {
                // The SPA must never cache past this instant.
                httpContext.Response.Redirect(target, permanent: false);
                // Runs after Redirect so these headers land on the same 302 response.
                WriteRedirectExpiry(httpContext, expiry);
            }
            else
            {
                httpContext.Response.Redirect(target, permanent: false);
            }

            return;
        }

        await WriteJsonAsync(httpContext, ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult(""));
    }

    // Makes the SPA's HTTP cache honour the provider expiry of a redirected
    // media URL.
    private static void WriteRedirectExpiry(HttpContext httpContext, DateTimeOffset expiresAt)
    {
        var now = DateTimeOffset.UtcNow;
        // Example: an expiry 15 minutes away gives a maxAge of 14 minutes, so Cache-Control
        // becomes "private, max-age=840" and Expires is now plus 840 seconds. An expiry less than
        // 60 seconds away gives no-store instead.
        var maxAge = expiresAt - now - PresignedExpiryMargin;

        var headers = httpContext.Response.Headers;
        // Cookie is appended to Vary only when the existing Vary value does not already mention
        // it, so it is never listed twice.
        if (!headers.TryGetValue("Vary", out var vary)
            || !vary.ToString().Contains("Cookie", StringComparison.OrdinalIgnoreCase))
        {
            headers.Append("Vary", "Cookie");
        }

        // Machine-readable expiry marker for clients.
        headers["X-Media-Url-Expires"] = expiresAt.ToString("O");

        if (maxAge <= TimeSpan.Zero)
        {
            headers["Cache-Control"] = "no-store";
            return;
        }

        // The cast drops fractional seconds, so the advertised lifetime never exceeds maxAge.
        headers["Cache-Control"] = $"private, max-age={(int)maxAge.TotalSeconds}";
        headers["Expires"] = (now + maxAge).ToString("R");
    }

    // AWS signing format: YYYYMMDD'T'HHMMSS'Z' plus X-Amz-Expires seconds.
    private static bool TryGetPresignedExpiry(string url, out DateTimeOffset expiresAt)
    {
        expiresAt = default;
        // A relative URL cannot carry the signing parameters, so it yields false and leads to the
        // redirect without cache headers.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
        // Four conditions must all hold: X-Amz-Date and X-Amz-Expires are both present, the date
        // has the exact form read as UTC, and the lifetime parses as an integer. Example: a URL
        // signed at time T with X-Amz-Expires=900 expires at T plus 900 seconds.
        if (!query.TryGetValue("X-Amz-Date", out var signedAt)
            || !query.TryGetValue("X-Amz-Expires", out var lifetime)
            || !DateTimeOffset.TryParseExact(
                signedAt.ToString(),
                "yyyyMMdd'T'HHmmss'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsedSignedAt)
            || !int.TryParse(lifetime.ToString(), out var seconds))
        {
            return false;
        }

        expiresAt = parsedSignedAt.AddSeconds(seconds);
        return true;
    }

    private static Task WriteRedirectAsync(HttpContext httpContext, APIResult result)
    {
        // A string in Data is used directly and a Type yields no target. Any other object uses its
        // ToString, and null Data gives null.
        var target = result.Data switch
        {
            string value => value,
            Type => null,
            _ => result.Data?.ToString(),
        };

        // Only absolute http or https targets and paths starting with "/" are redirected, with a
        // 302. A blank value or a bare relative path like "team" falls back to the JSON envelope.
        if (!string.IsNullOrWhiteSpace(target)
            && (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || target.StartsWith("/", StringComparison.Ordinal)))
        {
            httpContext.Response.Redirect(target, permanent: false);
            return Task.CompletedTask;
        }

        return WriteJsonAsync(httpContext, result);
    }

    private static async Task WriteHtmlAsync(HttpContext httpContext, APIResult result)
    {
        // A failed action (e.g. an expired magic link) still reaches here
        // with the Html mapping, but its Data may be a redirect target or
        // the attempted return URL (e.g. "/team") rather than an error page;
        // route those to the SPA before any Html handling.
        if (!result.Success)
        {
            // A failed result whose Data is a string but not a redirect target continues below and
            // is served as HTML with status 400.
            if (result.Data is string redirectTarget
                && (redirectTarget.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || redirectTarget.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    || redirectTarget.StartsWith("/", StringComparison.Ordinal)))
            {
                httpContext.Response.Redirect(redirectTarget, permanent: false);
                return;
            }
        }

        // ContentResult carries its own status code and content type.
        if (result.Data is ContentResult contentResult)
        {
            // The ContentResult's own status wins even when the action failed. A missing status
            // becomes 200, and a blank content type becomes UTF-8 HTML.
            httpContext.Response.StatusCode = contentResult.StatusCode ?? StatusCodes.Status200OK;
            httpContext.Response.ContentType = string.IsNullOrWhiteSpace(contentResult.ContentType)
                ? "text/html; charset=utf-8"
                : contentResult.ContentType;
            await httpContext.Response.WriteAsync(contentResult.Content ?? string.Empty);
            return;
        }

        if (result.Data is string html)
        {
            // For plain string HTML, Success alone chooses between 200 and 400.
            httpContext.Response.StatusCode = result.Success
                ? StatusCodes.Status200OK
                : StatusCodes.Status400BadRequest;
            httpContext.Response.ContentType = "text/html; charset=utf-8";
            await httpContext.Response.WriteAsync(html);
            return;
        }

        // Data that is neither a ContentResult nor a string is sent as the JSON envelope.
        await WriteJsonAsync(httpContext, result);
    }

    private static async Task WriteJsonDataAsync(HttpContext httpContext, APIResult result)
    {
        // Disclosure filtering runs before the status is computed, and ForCaller keeps ErrorCode,
        // so the status is unaffected.
        result = ErrorDisclosure.ForCaller(httpContext, result);
        httpContext.Response.StatusCode = ResolveJsonStatusCode(result);
        httpContext.Response.ContentType = "application/json";

        if (!result.Success)
        {
            await httpContext.Response.WriteAsync(JsonSerializer.Serialize(result, JsonOptions));
            return;
        }

        // On success only Data is serialised, without the APIResult envelope, and null Data writes
        // the JSON literal null.
        await httpContext.Response.WriteAsync(JsonSerializer.Serialize(result.Data, JsonOptions));
    }

    private static async Task WriteJsonAsync(HttpContext httpContext, APIResult result)
    {
        result = ErrorDisclosure.ForCaller(httpContext, result);
        httpContext.Response.StatusCode = ResolveJsonStatusCode(result);
        httpContext.Response.ContentType = "application/json";
        // Unlike WriteJsonDataAsync, this writes the full APIResult envelope for both success and
        // failure.
        await httpContext.Response.WriteAsync(JsonSerializer.Serialize(result, JsonOptions));
    }

    // Payment error codes map to deterministic HTTP contracts regardless of
    // coarse family classification.
    private static int ResolveJsonStatusCode(APIResult result)
    {
        if (result.Success)
        {
            return StatusCodes.Status200OK;
        }

        // These four codes are pinned to 400 before the family rules run. Without this, they would
        // get 500, because none is a listed name or ends in a recognised suffix.
        var status = result.ErrorCode switch
        {
            "INVALID_PAYMENT_REQUEST" => StatusCodes.Status400BadRequest,
            "STRIPE_WEBHOOK_SECRET_MISSING" => StatusCodes.Status400BadRequest,
            "WEBHOOK_SIGNATURE_INVALID" => StatusCodes.Status400BadRequest,
            "WEBHOOK_EVENT_PAYLOAD_INVALID" => StatusCodes.Status400BadRequest,
            _ => ResolveStatusFromErrorFamily(result.ErrorCode),
        };

        return status;
    }

    // Coarse classification by error family: authentication failures,
    // access denials, not-found and validation codes; everything else is a
    // server error.
    private static int ResolveStatusFromErrorFamily(string? errorCode)
    {
        // A null code becomes empty and therefore ends at 500. All checks are ordinal and
        // case-sensitive, so "media_not_found" also gets 500.
        var code = errorCode ?? string.Empty;

        if (code is "NOT_SIGNED_IN" or "SESSION_EXPIRED" or "USER_NOT_AUTHENTICATED")
        {
            return StatusCodes.Status401Unauthorized;
        }

        if (code is "FORBIDDEN" or "UNAUTHORIZED_ACCESS" or "NOT_AUTHORIZED" or "NOT_A_MEMBER")
        {
            return StatusCodes.Status403Forbidden;
        }

        // MEDIA_NOT_FOUND, the fallback used by WriteFileAsync, lands here as 404 through the
        // suffix, while DB712 is matched exactly.
        if (code == "DB712" || code.EndsWith("_NOT_FOUND", StringComparison.Ordinal))
        {
            return StatusCodes.Status404NotFound;
        }

        // Example: "EMAIL_NOT_VALID" gives 400.
        if (code.EndsWith("_NOT_VALID", StringComparison.Ordinal))
        {
            return StatusCodes.Status400BadRequest;
        }

        return StatusCodes.Status500InternalServerError;
    }
}
