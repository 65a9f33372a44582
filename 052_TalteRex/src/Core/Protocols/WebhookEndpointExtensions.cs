/*
 * Maps the single anonymous POST route that feeds inbound events to WebhookDispatcher and turns
 * its APIResult into an HTTP status. A request first passes a Content-Length check, then gets a
 * body size limit, then passes a fixed-window throttle keyed on sender address and hook name, and
 * only then is dispatched. Exceptions become failed results, failures are logged with their Data,
 * and the caller gets only an accepted or rejected body with the status code chosen by
 * ResolveStatusCode. The limiter and JSON options are static, so every mapped route in the process
 * shares one throttle state.
 */
using System;
using System.Net;
using System.Text.Json;
using System.Threading.RateLimiting;
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Protocols
{
    /// <summary>
    /// One public endpoint catches every inbound event: POST /core/webhook/{hookName}
    /// where {hookName} is the registered webhook name (e.g. "STRIPE_INVOICE_PAID",
    /// "MESSAGE_CREATED"). Adding a new callback type requires no new endpoint — a
    /// component just declares a webhook mapping the name to its action.
    /// </summary>
    public static class WebhookEndpointExtensions
    {
        /// <summary>
        /// Payload cap (1 MB) for inbound webhook bodies.
        /// </summary>
        private const long MaxBodyBytes = 1048576;

        /// <summary>
        /// A null naming policy keeps property names as declared, such as Success and Message,
        /// instead of camel-casing them.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null
        };

        /// <summary>
        /// Light inbound throttle, keyed per sender IP and hook name — a single public
        /// endpoint is the thing most worth rate-limiting. Over-limit answers a bare 429
        /// with no body or reason.
        /// </summary>
        private static readonly PartitionedRateLimiter<string> RateLimiter = PartitionedRateLimiter.Create<string, string>(
            key =>
            {
                // Each distinct key gets its own window, created on first use: 120 permits per
                // minute. QueueLimit 0 means the 121st call for the same key within a window is
                // refused at once instead of waiting.
                return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 120,
                    Window = TimeSpan.FromMinutes(1),
                    QueueLimit = 0
                });
            },
            null
        );

        public static IEndpointRouteBuilder MapWebhooks(this IEndpointRouteBuilder endpoints)
        {
            // Resolved once when the route is mapped and captured by the handler, so one
            // dispatcher instance serves every request.
            var dispatcher = endpoints.ServiceProvider.GetRequiredService<WebhookDispatcher>();

            // Signed providers (Stripe & co.) must read the raw body for signature
            // verification, so the body size ceiling is applied per-endpoint.
            endpoints.MapPost("/core/webhook/{hookName}", async (HttpContext httpContext, string hookName, System.Threading.CancellationToken cancellationToken) =>
            {
                // ContentLength is null for chunked bodies, and a null comparison is false in C#,
                // so those requests pass here and rely on the limit set below.
                var contentLength = httpContext.Request.ContentLength;
                if (contentLength > MaxBodyBytes)
                {
                    httpContext.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                    return;
                }

                var feature = httpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();

                // The limit can be changed only while the feature is writable; if it is read-only
                // or missing, the server's own limit stays in force.
                if (feature != null && !feature.IsReadOnly)
                {
                    feature.MaxRequestBodySize = MaxBodyBytes;
                }

                var clientIp = SenderAddress(httpContext);
                // The key is the address text, a bar and the hook name, so each hook has its own
                // 120-per-minute budget per sender. The lease is disposed when the handler
                // returns.
                using var lease = RateLimiter.AttemptAcquire(clientIp + "|" + hookName);
                if (!lease.IsAcquired)
                {
                    httpContext.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                    return;
                }

                APIResult apiResult;
                try
                {
                    apiResult = await dispatcher.DispatchAsync(httpContext, hookName, cancellationToken);
                }
                catch (TalteRexException ex)
                {
                    apiResult = ex.GetAPIResult();
                }
                catch (System.Exception ex)
                {
                    // Any other exception becomes the generic error carrying the exception
                    // message. That message reaches the console log below but never the response
                    // body.
                    apiResult = ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
                }

                if (!apiResult.Success)
                {
                    // The console log is the only place where the per-handler Results summary
                    // appears; the response omits it.
                    Console.WriteLine(
                        $"[Webhook] {hookName} from {clientIp} failed: {apiResult.ErrorCode} {apiResult.Message} " +
                        System.Text.Json.JsonSerializer.Serialize(apiResult.Data, JsonOptions));
                }

                // Once a handler has started writing the response, the status and body can no
                // longer be set, so the JSON answer is skipped.
                if (httpContext.Response.HasStarted)
                {
                    return;
                }

                await WriteJsonAsync(httpContext, apiResult);
            })
            .WithName("core-webhook-dispatch")
            .AllowAnonymous();

            // Internal webhooks are in-process-only: no route. Their only entry is
            // WebhookDispatcher.DispatchInternalAsync.

            return endpoints;
        }

        /// <summary>
        /// IPv4-mapped IPv6 addresses are reduced to plain IPv4 so a client has one rate-limit key
        /// either way. With no remote address it returns "unknown", which puts all such callers in
        /// one shared partition per hook.
        /// </summary>
        private static string SenderAddress(HttpContext httpContext)
        {
            var remote = httpContext.Connection.RemoteIpAddress;
            if (remote != null && remote.IsIPv4MappedToIPv6)
            {
                remote = remote.MapToIPv4();
            }

            // Loopback callers may forward the real client IP in a header (an IPv4 or
            // IPv6 literal). Non-loopback remotes are never trusted for this, so it
            // can't be forged from outside.
            if (remote != null && IPAddress.IsLoopback(remote)
                && IPAddress.TryParse(httpContext.Request.Headers["X-OBROVIK-Client-IP"].ToString(), out var forwardedIp))
            {
                // The parsed address is written back out in its normalised form, not as the raw
                // header text.
                return forwardedIp.ToString();
            }

            return remote?.ToString() ?? "unknown";
        }

        private static async System.Threading.Tasks.Task WriteJsonAsync(HttpContext httpContext, APIResult result)
        {
            // The status is set before any body is written, because it cannot change once writing
            // starts.
            httpContext.Response.StatusCode = ResolveStatusCode(result);
            httpContext.Response.ContentType = "application/json";
            // Signed providers (Stripe & co.) only care about the status code;
            // the body stays generic — never echo handler internals back out.
            await httpContext.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                Success = result.Success,
                Message = result.Success ? "Webhook accepted." : "Webhook rejected."
            }, JsonOptions));
        }

        /// <summary>
        /// Failure category drives the status code — RATE_LIMITED maps to 429, handler
        /// validation errors (like INVALID_PAYMENT_REQUEST, WEBHOOK_EVENT_PAYLOAD_INVALID)
        /// map to 400 so the provider stops retrying; anything else is 500 and provider
        /// retry policies apply.
        /// </summary>
        private static int ResolveStatusCode(APIResult result)
        {
            if (result.Success)
            {
                return StatusCodes.Status200OK;
            }

            // Codes match exactly and case-sensitively. Example: WEBHOOK_SIGNATURE_INVALID gives
            // 400, and a null or unlisted code falls to the default and gives 500.
            return result.ErrorCode switch
            {
                "RATE_LIMITED" => StatusCodes.Status429TooManyRequests,
                "WEBHOOK_DISABLED" or "CHANNEL_ARCHIVED" or "MESSAGE_EMPTY" or "CHANNEL_NOT_FOUND" or "WEBHOOK_NOT_FOUND"
                    or "INVALID_PAYMENT_REQUEST" or "STRIPE_WEBHOOK_SECRET_MISSING" or "WEBHOOK_EVENT_PAYLOAD_INVALID"
                    or "WEBHOOK_AUTHORIZATION_INVALID" or "WEBHOOK_SIGNATURE_INVALID"
                    or "REVENUECAT_WEBHOOK_SECRET_MISSING"
                    => StatusCodes.Status400BadRequest,
                _ => StatusCodes.Status500InternalServerError
            };
        }
    }
}
