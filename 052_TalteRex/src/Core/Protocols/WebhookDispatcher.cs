/*
 * Turns an inbound HTTP call or an in-process call into a chain of component actions. Both entry
 * points look up the hook's handlers and pass FanOutAsync a builder of each handler's data from
 * its own InputMapping. FanOutAsync runs the handlers in list order, builds the data for each
 * step and adds HookName and the previous step's result. The HTTP path
 * draws data from route values, query string, headers and raw body, while the in-process path
 * re-keys an in-memory payload. The chain stops at the first failure and returns a summary of
 * every step run so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Filters;
using TalteRex.Core.Internal;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace TalteRex.Core.Protocols
{
    /// <summary>
    /// Resolves a registered webhook and runs its chain through the action pipeline
    /// (<see cref="IUserContext.RunAction"/>), each handler receiving the previous
    /// handler's result as "PreviousResult".
    /// </summary>
    internal sealed class WebhookDispatcher
    {
        /// <summary>
        /// The registry returns each hook's handlers sorted by ExecutionOrder, so list order here
        /// is chain order.
        /// </summary>
        private readonly IWebhookRegistry _registry;

        public WebhookDispatcher(IWebhookRegistry registry)
        {
            _registry = registry;
        }

        public async Task<APIResult> DispatchAsync(HttpContext httpContext, string hookName, System.Threading.CancellationToken cancellationToken = default)
        {
            // Handlers flagged InternalOnly are dropped, so a hook that has only internal handlers
            // answers WEBHOOK_NOT_FOUND over HTTP, the same as an unknown name.
            var handlers = _registry.GetHandlers(hookName)
                .Where(h => !h.InternalOnly)
                .ToList();

            if (handlers.Count == 0)
            {
                return WebhookNotFound(hookName);
            }

            // The lookup is checked straight after Attach; if it fails or yields null, an
            // unsuccessful result is returned and no handler runs.
            UserContextFactory.Attach(httpContext);
            if (!UserContextFactory.TryGet(httpContext, out var userContext) || userContext == null)
            {
                return new APIResult
                {
                    Success = false,
                    Message = "User context not available"
                };
            }

            // Each handler's own InputMapping shapes the data it receives.
            // The previousResult argument is unused on this path; handlers see the earlier result
            // only through the PreviousResult data key.
            var apiResult = await FanOutAsync(hookName, handlers, h => BuildActionData(httpContext, h.InputMapping), async (request, previousResult) =>
            {
                return await userContext.RunAction(request);
            });

            return apiResult;
        }

        /// <summary>
        /// In-process twin of <see cref="DispatchAsync"/>: the payload is already
        /// in memory, so it's the action data as-is (or re-keyed per the InputMapping);
        /// each chain step runs through the given dispatcher with the given caller context.
        /// No HttpContext is involved.
        /// </summary>
        public async Task<APIResult> DispatchInternalAsync(
            ICoreActionDispatcher dispatcher,
            ActionCallerContext callerContext,
            string hookName,
            IReadOnlyDictionary<string, object> payload,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Unlike the HTTP path, handlers flagged InternalOnly are kept here.
            var handlers = _registry.GetHandlers(hookName);

            if (handlers.Count == 0)
            {
                return WebhookNotFound(hookName);
            }

            var apiResult = await FanOutAsync(hookName, handlers, h => BuildActionDataFromPayload(payload, h.InputMapping), async (request, previousResult) =>
            {
                // The previous result reaches the dispatcher twice: as this argument and under the
                // PreviousResult data key.
                return await dispatcher.RunAction(callerContext, request, previousResult);
            });

            return apiResult;
        }

        /// <summary>
        /// The endpoint maps WEBHOOK_NOT_FOUND to HTTP 400.
        /// </summary>
        private static APIResult WebhookNotFound(string hookName)
        {
            return new APIResult
            {
                Success = false,
                ErrorCode = "WEBHOOK_NOT_FOUND",
                Message = $"No handlers registered for webhook '{hookName}'."
            };
        }

        /// <summary>
        /// Awaits each handler before starting the next. Example: with A (order 1) and B (order 2),
        /// A gets its data plus HookName, and B gets its own data plus HookName and PreviousResult
        /// set to A's result. If B fails, Results holds entries for A and B and FailedAt names B. A null
        /// result from runAction would throw at the Success read.
        /// </summary>
        private static async Task<APIResult> FanOutAsync(
            string hookName,
            IReadOnlyList<TalteRexComponentWebhook> handlers,
            System.Func<TalteRexComponentWebhook, Dictionary<string, object>> buildData,
            System.Func<TalteRexComponentActionRequest, APIResult, Task<APIResult>> runAction)
        {
            APIResult previousResult = null;
            var results = new List<object>();

            foreach (var handler in handlers)
            {
                // A fresh case-insensitive dictionary per step, so keys added for one handler never
                // reach the next handler's dictionary.
                var data = new Dictionary<string, object>(buildData(handler), StringComparer.OrdinalIgnoreCase);
                if (previousResult != null)
                {
                    data["PreviousResult"] = previousResult;
                }
                // Set after the copy, so HookName and PreviousResult overwrite any payload, route
                // or query key of the same name, ignoring case.
                data["HookName"] = hookName;

                var request = new TalteRexComponentActionRequest
                {
                    Action = handler.Action,
                    Data = data
                };

                var result = await runAction(request, previousResult);

                // Each step is recorded before the success check, so a failure report includes the
                // failing step itself.
                results.Add(new
                {
                    ComponentCode = handler.ComponentCode,
                    Action = handler.Action,
                    ExecutionOrder = handler.ExecutionOrder,
                    Success = result.Success,
                    ErrorCode = result.ErrorCode,
                    SuccessCode = result.SuccessCode,
                    Message = result.Message,
                    Data = result.Data
                });

                if (!result.Success)
                {
                    // Fail fast: the chain stops at the first failing handler.
                    return new APIResult
                    {
                        Success = false,
                        ErrorCode = result.ErrorCode,
                        Message = result.Message,
                        AdditionalErrorInformation = result.AdditionalErrorInformation,
                        Data = new
                        {
                            HookName = hookName,
                            FailedAt = new { handler.ComponentCode, handler.Action, handler.ExecutionOrder },
                            Results = results
                        }
                    };
                }

                previousResult = result;
            }

            // On success the outer Data also carries the last handler's Data. Both callers reject
            // an empty handler list, so previousResult is set here.
            return new APIResult
            {
                Success = true,
                SuccessCode = "WEBHOOK_DISPATCHED",
                Message = $"Webhook '{hookName}' dispatched to {handlers.Count} handler(s).",
                Data = new
                {
                    HookName = hookName,
                    Results = results,
                    Data = previousResult?.Data
                }
            };
        }

        /// <summary>
        /// Payload-based action data: the payload as-is when there is no
        /// InputMapping, otherwise re-keyed per the mapping.
        /// </summary>
        internal static Dictionary<string, object> BuildActionDataFromPayload(
            IReadOnlyDictionary<string, object> payload,
            Dictionary<string, string> inputMapping)
        {
            // A null mapping counts as empty. With no mapping, copying into a case-insensitive
            // dictionary throws if the payload has two keys differing only by case, and a null
            // payload throws ArgumentNullException.
            var mapping = inputMapping ?? new Dictionary<string, string>();

            if (mapping.Count == 0)
            {
                return new Dictionary<string, object>(payload, StringComparer.OrdinalIgnoreCase);
            }

            // Example: payload {a: 1, b: 2} with mapping {a → X} yields {X: 1}. b is dropped, and
            // a mapping key missing from the payload adds nothing. Lookups use the payload's own
            // key comparer.
            var mapped = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in mapping)
            {
                if (payload.TryGetValue(entry.Key, out var value))
                {
                    mapped[entry.Value] = value;
                }
            }

            return mapped;
        }

        /// <summary>
        /// Default mapping: route values + query string are exposed as-is, plus the raw
        /// body as "Payload" and the signature headers as "Signature" (for webhooks
        /// coming from services like Stripe that sign the raw body and send the
        /// signature out-of-band).
        /// </summary>
        internal static Dictionary<string, object> BuildActionData(HttpContext httpContext, Dictionary<string, string> inputMapping)
        {
            // Route values other than controller, action and hookName, then every query parameter,
            // form the table that plain sources are looked up in. A query key replaces a route
            // value of the same name, and a multi-valued query key becomes one comma-joined string
            // via StringValues.ToString.
            var routeData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in httpContext.Request.RouteValues)
            {
                if (kv.Key.Equals("controller", System.StringComparison.OrdinalIgnoreCase) ||
                    kv.Key.Equals("action", System.StringComparison.OrdinalIgnoreCase) ||
                    kv.Key.Equals("hookName", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (kv.Value != null)
                {
                    routeData[kv.Key] = kv.Value;
                }
            }

            foreach (var kv in httpContext.Request.Query)
            {
                routeData[kv.Key] = kv.Value.ToString();
            }

            var mapping = inputMapping ?? new Dictionary<string, string>();

            if (mapping.Count == 0)
            {
                // Sensible defaults: the raw body is exposed as "Payload", and
                // the well-known signature headers as "Signature". Both
                // headers fill the same key — an empty value never overwrites one already set.
                mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "body", "Payload" },
                    { "header:Stripe-Signature", "Signature" },
                    { "header:Authorization", "Signature" }
                };
            }

            var actionData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in mapping)
            {
                var source = entry.Key;
                var target = entry.Value;

                // A source is one of three kinds: "header:Name" reads that request header, "body"
                // reads the raw body, and anything else is looked up in the route and query table.
                if (source.StartsWith("header:", System.StringComparison.OrdinalIgnoreCase))
                {
                    var headerName = source.Substring("header:".Length);
                    // Example with the default mapping: if both signature headers are present and
                    // non-blank, whichever entry is applied later wins. A header that is present
                    // but blank still sets the target when nothing is there yet.
                    if (httpContext.Request.Headers.TryGetValue(headerName, out StringValues headerValue))
                    {
                        // Don't let an empty header clobber a value that already
                        // came from a different source for the same target.
                        if (!actionData.ContainsKey(target) || !string.IsNullOrWhiteSpace(headerValue.ToString()))
                        {
                            actionData[target] = headerValue.ToString();
                        }
                    }
                    continue;
                }

                if (source.Equals("body", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The body is read only for POST and PUT. For other methods a "body" source
                    // falls through to the route and query lookup, so a query parameter named body
                    // would fill the target.
                    if (HttpMethods.IsPost(httpContext.Request.Method) || HttpMethods.IsPut(httpContext.Request.Method))
                    {
                        // Buffering makes the stream seekable; Position is reset to 0 after
                        // reading so the body can be read again later in the request.
                        httpContext.Request.EnableBuffering();
                        // leaveOpen keeps the request stream open when the reader is disposed;
                        // bufferSize -1 selects the default buffer size.
                        using var reader = new StreamReader(httpContext.Request.Body, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
                        var rawBody = reader.ReadToEndAsync().GetAwaiter().GetResult();
                        httpContext.Request.Body.Position = 0;
                        actionData[target] = rawBody;
                        continue;
                    }
                }

                if (routeData.TryGetValue(source, out var value))
                {
                    actionData[target] = value;
                }
            }

            return actionData;
        }
    }
}
