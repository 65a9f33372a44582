using System.Text.Json;
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Protocols;

// Endpoint extension that exposes POST /core/webhook/{hookName}. Every
// TalteRexComponentWebhook registered for the hook name has its
// handler invoked when this endpoint is hit. No per-route registration
// is needed: the dispatch lookup is dynamic per request via the registry.
//
// The endpoint allows anonymous callers, since webhook providers call it
// without a session.
public static class WebhookEndpointExtensions
{
    public static IEndpointRouteBuilder MapWebhooks(this IEndpointRouteBuilder endpoints)
    {
        WebhookDispatcher dispatcher = endpoints.ServiceProvider.GetRequiredService<WebhookDispatcher>();

        endpoints.MapPost("/core/webhook/{hookName}", async (HttpContext httpContext, string hookName, CancellationToken cancellationToken) =>
        {
            try
            {
                // cancellationToken is passed along, but DispatchAsync does not use it.
                APIResult result = await dispatcher.DispatchAsync(httpContext, hookName, cancellationToken);

                // If something has already written to the response, nothing more is written, so a
                // second status or body cannot be sent.
                if (httpContext.Response.HasStarted)
                {
                    return;
                }

                await WriteJsonAsync(httpContext, result);
            }
            catch (TalteRexException genericException)
            {
                // Workspace exceptions carry their own APIResult, and its ErrorCode decides the
                // status like any other result.
                await WriteJsonAsync(httpContext, genericException.GetAPIResult());
            }
            catch (Exception exception)
            {
                // Any other exception becomes the generic error, which is usually answered with
                // 500; its message stays out of the body.
                await WriteJsonAsync(
                    httpContext,
                    ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message));
            }
        })
        .WithName("core-webhook-dispatch")
        .AllowAnonymous();

        return endpoints;
    }

    private static async Task WriteJsonAsync(HttpContext httpContext, APIResult result)
    {
        // The status must be set before the first write, because headers are sent once the body
        // starts.
        httpContext.Response.StatusCode = ResolveStatusCode(result);
        httpContext.Response.ContentType = "application/json";
        // The body stays generic: the caller is anonymous, so handler internals are never echoed.
        await httpContext.Response.WriteAsync(JsonSerializer.Serialize(new
        {
            result.Success,
            Message = result.Success ? "Webhook accepted." : "Webhook rejected."
        }, JsonOptions));
    }

    // Maps internal ErrorCode strings to HTTP status codes. Request and
    // signature problems map to 400, unknown hooks to 404, anything else
    // that failed to 500.
    private static int ResolveStatusCode(APIResult result)
    {
        if (result.Success)
        {
            return StatusCodes.Status200OK;
        }

        // The codes are compared case-sensitively and exactly. A failed result with a null or
        // unlisted ErrorCode, such as the missing user context, gives 500.
        return result.ErrorCode switch
        {
            "WEBHOOK_NOT_FOUND" => StatusCodes.Status404NotFound,
            "INVALID_PAYMENT_REQUEST" => StatusCodes.Status400BadRequest,
            "STRIPE_WEBHOOK_SECRET_MISSING" => StatusCodes.Status400BadRequest,
            "WEBHOOK_SIGNATURE_INVALID" => StatusCodes.Status400BadRequest,
            "WEBHOOK_EVENT_PAYLOAD_INVALID" => StatusCodes.Status400BadRequest,
            _ => StatusCodes.Status500InternalServerError
        };
    }

    /// <summary>
    /// A null naming policy keeps the C# property names, e.g. "Success" and "Message", in the
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null
    };
}
