using TalteRex.Abstractions.Core;
using TalteRex.Core.Internal;
using TalteRex.Core.Filters;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Core.Protocols;

// Bridges an inbound webhook HTTP request (or an internal payload) to the
// actions registered with the hook.
//
// Each handler in the fan-out list is wrapped in a fresh
// TalteRexComponentActionRequest with:
//   Action = the registrant's Action.
//   Data   = the mapped input data, plus the reserved keys HookName and
//            PreviousResult (the prior handler's result, when there is one).
//
// Per-handler pattern: if a handler returns Success = false the dispatch
// stops and that handler's APIResult is returned to the caller. Subsequent
// handlers in the list do not run.
internal sealed class WebhookDispatcher
{
    private readonly IWebhookRegistry _registry;

    public WebhookDispatcher(IWebhookRegistry registry)
    {
        _registry = registry;
    }

    public async Task<APIResult> DispatchAsync(
        HttpContext httpContext,
        string hookName,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<TalteRexComponentWebhook> handlers = _registry.GetHandlers(hookName);
        if (handlers.Count == 0)
        {
            return WebhookNotFound(hookName);
        }

        // Only when at least one handler is registered do we materialise the
        // UserContext.
        UserContextFactory.Attach(httpContext);
        // Attach runs before TryGet, so the lookup sees the context it just built. A false result
        // or a null context ends the dispatch before any handler runs.
        if (!UserContextFactory.TryGet(httpContext, out IUserContext? userContext) || userContext == null)
        {
            return new APIResult
            {
                Success = false,
                Message = "User context not available"
            };
        }

        // Each handler's own InputMapping shapes the data it receives. The data is rebuilt per
        // handler, in list order, with the reserved keys added back.
        Dictionary<string, object?> baseData = BuildActionData(httpContext, handlers[0].InputMapping);
        int handlerIndex = 0;

        return await FanOutAsync(
            hookName,
            handlers,
            baseData,
            async (TalteRexComponentActionRequest request, APIResult previousResult) =>
            {
                Dictionary<string, object?> handlerData = BuildActionData(httpContext, handlers[handlerIndex++].InputMapping);
                if (previousResult != null)
                {
                    handlerData["PreviousResult"] = previousResult;
                }
                handlerData["HookName"] = hookName;
                return await userContext.RunAction(new TalteRexComponentActionRequest
                {
                    Action = request.Action,
                    Data = handlerData
                });
            });
    }

    // Dispatch path for callers that already hold an action dispatcher and caller context.
    public async Task<APIResult> DispatchInternalAsync(
        ICoreActionDispatcher dispatcher,
        ActionCallerContext callerContext,
        string hookName,
        IReadOnlyDictionary<string, object?> payload,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<TalteRexComponentWebhook> handlers = _registry.GetHandlers(hookName);
        if (handlers.Count == 0)
        {
            return WebhookNotFound(hookName);
        }

        // The first handler's InputMapping applies to every handler in the list.
        Dictionary<string, object?> baseData = BuildActionDataFromPayload(payload, handlers[0].InputMapping);

        return await FanOutAsync(
            hookName,
            handlers,
            baseData,
            async (TalteRexComponentActionRequest request, APIResult previousResult) =>
                await dispatcher.RunAction(callerContext, request, previousResult));
    }

    private static APIResult WebhookNotFound(string hookName) => new()
    {
        Success = false,
        ErrorCode = "WEBHOOK_NOT_FOUND",
        Message = $"No handlers registered for webhook '{hookName}'."
    };

    // Shared loop for both dispatch paths. Each handler receives baseData +
    // PreviousResult + HookName, and the supplied callback decides how the
    // action is actually executed.
    private static async Task<APIResult> FanOutAsync(
        string hookName,
        IReadOnlyList<TalteRexComponentWebhook> handlers,
        Dictionary<string, object?> baseData,
        Func<TalteRexComponentActionRequest, APIResult, Task<APIResult>> runAction)
    {
        APIResult? previousResult = null;
        List<object?> results = new();

        foreach (TalteRexComponentWebhook handler in handlers)
        {
            // A fresh case-insensitive copy for each handler, so reserved keys added for one
            // handler never leak into baseData or into the next request.
            Dictionary<string, object?> handlerData = new(baseData, StringComparer.OrdinalIgnoreCase);

            // Chain the prior handler's result so later handlers can use it.
            if (previousResult != null)
            {
                // The first handler gets no PreviousResult key at all, rather than a null value.
                handlerData["PreviousResult"] = previousResult;
            }

            // HookName is set after the copy, so it overrides any mapped or payload key of the
            // same name, compared case-insensitively.
            handlerData["HookName"] = hookName;

            TalteRexComponentActionRequest request = new()
            {
                Action = handler.Action,
                Data = handlerData
            };

            // On the first handler previousResult is still null. The null-forgiving operator only
            // silences the compiler, and the callback receives null.
            APIResult result = await runAction(request, previousResult!);
            // Step records are anonymous objects. They are kept only for the final or failure
            // response, and later handlers never see them.
            results.Add(new
            {
                handler.ComponentCode,
                handler.Action,
                handler.ExecutionOrder,
                result.Success,
                result.ErrorCode,
                result.SuccessCode,
                result.Message,
                result.Data
            });

            if (!result.Success)
            {
                // The returned Data is the failure summary. The failing handler's own Data is
                // still reachable through its entry in Steps.
                return new APIResult
                {
                    Success = false,
                    ErrorCode = result.ErrorCode,
                    Message = result.Message,
                    AdditionalErrorInformation = result.AdditionalErrorInformation,
                    Data = new
                    {
                        Webhook = hookName,
                        FailedOn = new
                        {
                            handler.ComponentCode,
                            handler.Action,
                            handler.ExecutionOrder
                        },
                        Steps = results
                    }
                };
            }

            previousResult = result;
        }

        // Result is the last handler's Data. handlers is never empty here because both callers
        // return WEBHOOK_NOT_FOUND first.
        return new APIResult
        {
            Success = true,
            SuccessCode = "WEBHOOK_DISPATCHED",
            Message = $"Webhook '{hookName}' dispatched to {handlers.Count} handler(s).",
            Data = new
            {
                Webhook = hookName,
                Steps = results,
                Result = previousResult?.Data
            }
        };
    }

    // Translates an internal action payload into the registrant's
    // InputMapping shape. An empty mapping passes payload keys through
    // unchanged so call sites can pass named keys directly.
    internal static Dictionary<string, object?> BuildActionDataFromPayload(
        IReadOnlyDictionary<string, object?> payload,
        Dictionary<string, string> inputMapping)
    {
        // A null mapping is treated like an empty one.
        Dictionary<string, string> mapping = inputMapping ?? new Dictionary<string, string>();

        if (mapping.Count == 0)
        {
            // Pass-through copies every payload key, now matched case-insensitively. If two
            // payload keys differ only by case, this copy throws.
            return new Dictionary<string, object?>(payload, StringComparer.OrdinalIgnoreCase);
        }

        Dictionary<string, object?> data = new(StringComparer.OrdinalIgnoreCase);

        foreach (KeyValuePair<string, string> mapEntry in mapping)
        {
            // The mapping key is the payload key; the mapping value is the
            // key the handler receives it under.
            if (payload.TryGetValue(mapEntry.Key, out object? value))
            {
                // Payload keys missing from the mapping are dropped. Mapped keys absent from the
                // payload are left out, not set to null.
                data[mapEntry.Value] = value;
            }
        }

        return data;
    }

    // Translates a request into the registrant's preferred shape based on
    // its InputMapping. An empty mapping falls back to copying the request
    // body to Payload and the Stripe-Signature / Authorization headers to
    // Signature. A populated mapping copies the matching request fields
    // into renamed destinations.
    //
    // Special key prefixes in the From side of the mapping:
    //   header:HeaderName   - copy from a request header
    //   body                - copy the raw request body (POST/PUT only)
    // Anything else is looked up in the merged route values/query map.
    internal static Dictionary<string, object?> BuildActionData(
        HttpContext httpContext,
        Dictionary<string, string> inputMapping)
    {
        Dictionary<string, object?> requestMap = new(StringComparer.OrdinalIgnoreCase);

        // Route values go in before query values, so a query key of the same name, compared
        // case-insensitively, overwrites the route value.
        foreach (KeyValuePair<string, object?> kvp in httpContext.Request.RouteValues)
        {
            // Routing keys and hookName are never offered as mapping sources.
            if (kvp.Key.Equals("controller", StringComparison.OrdinalIgnoreCase) ||
                kvp.Key.Equals("action", StringComparison.OrdinalIgnoreCase) ||
                kvp.Key.Equals("hookName", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (kvp.Value != null)
            {
                requestMap[kvp.Key] = kvp.Value;
            }
        }

        foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> kvp in httpContext.Request.Query)
        {
            // A repeated query key becomes one comma-joined string, e.g. ?a=1&a=2 gives "1,2".
            requestMap[kvp.Key] = kvp.Value.ToString();
        }

        Dictionary<string, string> mapping = inputMapping ?? new Dictionary<string, string>();

        if (mapping.Count == 0)
        {
            // The default sends two headers to one destination. Which header wins depends on
            // enumeration order and on the rule about empty values below.
            mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["body"] = "Payload",
                ["header:Stripe-Signature"] = "Signature",
                ["header:Authorization"] = "Signature"
            };
        }

        Dictionary<string, object?> data = new(StringComparer.OrdinalIgnoreCase);

        foreach (KeyValuePair<string, string> mapEntry in mapping)
        {
            string source = mapEntry.Key;
            string destination = mapEntry.Value;

            // The "header:" prefix is matched case-insensitively. The header name after it is
            // looked up through the request header collection.
            if (source.StartsWith("header:", StringComparison.OrdinalIgnoreCase))
            {
                string headerName = source.Substring("header:".Length);

                if (httpContext.Request.Headers.TryGetValue(headerName, out Microsoft.Extensions.Primitives.StringValues values))
                {
                    // When multiple sources target the same destination,
                    // an empty value never replaces one already set.
                    if (!data.ContainsKey(destination) || !string.IsNullOrWhiteSpace(values.ToString()))
                    {
                        data[destination] = values.ToString();
                    }
                }
                // A header source never falls back to the route and query map, even when the
                // header is absent.
                continue;
            }

            if (source.Equals("body", StringComparison.OrdinalIgnoreCase))
            {
                // For any other method, the "body" source falls through to the route and query
                // lookup under the literal key "body".
                if (HttpMethods.IsPost(httpContext.Request.Method) ||
                    HttpMethods.IsPut(httpContext.Request.Method))
                {
                    // Buffering lets the body be read here and then rewound, so later readers
                    // still see it from the start.
                    httpContext.Request.EnableBuffering();
                    using StreamReader reader = new StreamReader(httpContext.Request.Body, leaveOpen: true);
                    // This is a blocking read of the request body on the request thread.
                    string body = reader.ReadToEndAsync().GetAwaiter().GetResult();
                    // Rewinding keeps the body readable by anything later in the request.
                    httpContext.Request.Body.Position = 0;
                    data[destination] = body;
                    continue;
                }
            }

            if (requestMap.TryGetValue(source, out object? value))
            {
                data[destination] = value;
            }
        }

        return data;
    }
}
