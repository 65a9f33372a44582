/*
 * Turns an action's APIResult into the HTTP response according to the binding's ResponseMapping,
 * compared case-insensitively. File, Redirect, Html, JsonData and NoContent each have their own
 * writer, and any other value, including Json, gets the full result serialized as JSON. The File,
 * Redirect and Html writers fall back to that JSON envelope when the result data is not in a shape
 * they can send. All JSON output goes through JsonOptions and takes its status from
 * ResolveJsonStatusCode.
 */
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Core;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Core.Protocols;

internal sealed class ActionBindingResponseWriter
{
    /// <summary>
    /// A null naming policy keeps property names exactly as declared instead of converting them to
    /// camel case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
    };

    public async Task WriteAsync(HttpContext httpContext, RegisteredActionBinding registered, APIResult result)
    {
        var responseMapping = registered.Binding.ResponseMapping;
        if (string.Equals(responseMapping, "File", System.StringComparison.OrdinalIgnoreCase))
        {
            await WriteFileAsync(httpContext, registered, result);
            return;
        }

        if (string.Equals(responseMapping, "Redirect", System.StringComparison.OrdinalIgnoreCase))
        {
            await WriteRedirectAsync(httpContext, result);
            return;
        }

        if (string.Equals(responseMapping, "Html", System.StringComparison.OrdinalIgnoreCase))
        {
            await WriteHtmlAsync(httpContext, result);
            return;
        }

        if (string.Equals(responseMapping, "JsonData", System.StringComparison.OrdinalIgnoreCase))
        {
            await WriteJsonDataAsync(httpContext, result);
            return;
        }

        if (string.Equals(responseMapping, "NoContent", System.StringComparison.OrdinalIgnoreCase))
        {
            // No body, no Content-Type. 204 on success; otherwise 400.
            httpContext.Response.StatusCode = result.Success
                ? 204
                : 400;
            return;
        }

        await WriteJsonAsync(httpContext, result);
    }

    private static async Task WriteFileAsync(HttpContext httpContext, RegisteredActionBinding registered, APIResult result)
    {
        // Data that is not a FileContentResult is answered with the media-not-found error as JSON.
        if (result.Data is not FileContentResult fileResult)
        {
            await WriteJsonAsync(httpContext, ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult(""));
            return;
        }

        // Precedence inside a file result: an embedded APIResult first, then raw bytes, then a
        // URL; if none is set, the media-not-found error is written.
        if (fileResult.APIResult != null)
        {
            await WriteJsonAsync(httpContext, fileResult.APIResult);
            return;
        }

        if (fileResult.BytesResult != null)
        {
            var fileName = fileResult.FileName;
            var contentType = fileResult.ContentType ?? string.Empty;
            // A missing content type is guessed from the file name's extension, e.g. "report.pdf"
            // gives application/pdf, and unknown extensions fall back to application/octet-stream.
            if (string.IsNullOrWhiteSpace(contentType))
            {
                var provider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();
                if (!provider.TryGetContentType(fileName, out contentType))
                {
                    contentType = "application/octet-stream";
                }
            }

            // Inline asks the browser to display the file rather than download it, while still
            // suggesting the file name.
            httpContext.Response.Headers["Content-Disposition"] = $"inline; filename=\"{fileName}\"";
            httpContext.Response.ContentType = contentType;
            await httpContext.Response.Body.WriteAsync(fileResult.BytesResult);
            return;
        }

        if (!string.IsNullOrWhiteSpace(fileResult.UrlResult))
        {
            // The second argument makes this a permanent redirect.
            httpContext.Response.Redirect(fileResult.UrlResult, true);
            return;
        }

        await WriteJsonAsync(httpContext, ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult(""));
    }

    private static Task WriteRedirectAsync(HttpContext httpContext, APIResult result)
    {
        // Data may be the URL string itself or any non-Type object whose ToString yields one.
        string? targetUrl = result.Data as string;
        if (string.IsNullOrWhiteSpace(targetUrl) &&
            result.Data is not System.Type &&
            result.Data != null)
        {
            targetUrl = result.Data.ToString();
        }

        // Only http or https URLs and paths beginning with a slash are followed; anything else,
        // such as "home", is written as JSON instead.
        if (!string.IsNullOrWhiteSpace(targetUrl) &&
            (targetUrl.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) ||
             targetUrl.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) ||
             targetUrl.StartsWith("/", System.StringComparison.Ordinal)))
        {
            httpContext.Response.Redirect(targetUrl);
            return Task.CompletedTask;
        }

        return WriteJsonAsync(httpContext, result);
    }

    private static async Task WriteHtmlAsync(HttpContext httpContext, APIResult result)
    {
        // A failed result whose data is a URL-like string sends the browser there instead of
        // rendering HTML.
        if (!result.Success && result.Data is string redirectTarget &&
            (redirectTarget.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) ||
             redirectTarget.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) ||
             redirectTarget.StartsWith("/", System.StringComparison.Ordinal)))
        {
            httpContext.Response.Redirect(redirectTarget);
            return;
        }

        // An MVC ContentResult keeps its own status, 200 when unset, and content type, UTF-8 HTML
        // when blank.
        if (result.Data is Microsoft.AspNetCore.Mvc.ContentResult contentResult)
        {
            httpContext.Response.StatusCode = contentResult.StatusCode ?? 200;
            httpContext.Response.ContentType = string.IsNullOrWhiteSpace(contentResult.ContentType)
                ? "text/html; charset=utf-8"
                : contentResult.ContentType;
            await httpContext.Response.WriteAsync(contentResult.Content ?? string.Empty);
            return;
        }

        if (result.Data is string htmlText)
        {
            // Plain string data is sent as HTML with 200 on success and 400 on failure.
            httpContext.Response.StatusCode = result.Success ? 200 : 400;
            httpContext.Response.ContentType = "text/html; charset=utf-8";
            await httpContext.Response.WriteAsync(htmlText);
            return;
        }

        await WriteJsonAsync(httpContext, result);
    }

    private static async Task WriteJsonDataAsync(HttpContext httpContext, APIResult result)
    {
        httpContext.Response.StatusCode = ResolveJsonStatusCode(result);
        httpContext.Response.ContentType = "application/json";
        // Failures keep the full APIResult envelope so the error details reach the client;
        // successes send only Data, unwrapped.
        if (!result.Success)
        {
            await httpContext.Response.WriteAsync(JsonSerializer.Serialize(result, JsonOptions));
            return;
        }

        await httpContext.Response.WriteAsync(JsonSerializer.Serialize(result.Data, JsonOptions));
    }

    private static async Task WriteJsonAsync(HttpContext httpContext, APIResult result)
    {
        httpContext.Response.StatusCode = ResolveJsonStatusCode(result);
        httpContext.Response.ContentType = "application/json";
        await httpContext.Response.WriteAsync(JsonSerializer.Serialize(result, JsonOptions));
    }

    private static int ResolveJsonStatusCode(APIResult result)
    {
        // Success always maps to 200; failures map to 400 for the four listed error codes and to
        // 500 for any other code, including null.
        if (result.Success)
        {
            return 200;
        }

        return result.ErrorCode switch
        {
            "INVALID_PAYMENT_REQUEST" => 400,
            "STRIPE_WEBHOOK_SECRET_MISSING" => 400,
            "WEBHOOK_SIGNATURE_INVALID" => 400,
            "WEBHOOK_EVENT_PAYLOAD_INVALID" => 400,
            _ => 500,
        };
    }
}
