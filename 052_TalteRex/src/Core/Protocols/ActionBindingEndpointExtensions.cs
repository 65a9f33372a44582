/*
 * Maps the custom HTTP routes that component manifests bind to their actions. An HttpRest binding
 * runs its action for the caller and writes the result as its ResponseMapping says. An Sse binding
 * runs its action the same way and, when it succeeds and its input names a live session, streams
 * that session's events until the session completes.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Helpers;

namespace TalteRex.Core.Protocols;

public static class ActionBindingEndpointExtensions
{
    public static IEndpointRouteBuilder MapActionBindings(this IEndpointRouteBuilder endpoints)
    {
        var registry = endpoints.ServiceProvider.GetRequiredService<IActionBindingRegistry>();
        var invoker = endpoints.ServiceProvider.GetRequiredService<ActionBindingInvoker>();
        var writer = endpoints.ServiceProvider.GetRequiredService<ActionBindingResponseWriter>();
        var channel = endpoints.ServiceProvider.GetRequiredService<SseEventChannel>();

        foreach (var registered in registry.GetHttpRestBindings().Concat(registry.GetSseBindings()))
        {
            if (string.IsNullOrWhiteSpace(registered.Binding.Route))
            {
                continue;
            }

            bool isSse = string.Equals(registered.Binding.Protocol, "Sse", StringComparison.OrdinalIgnoreCase);
            string method = string.IsNullOrWhiteSpace(registered.Binding.Method)
                ? (isSse ? "GET" : "POST")
                : registered.Binding.Method.Trim().ToUpperInvariant();

            endpoints.MapMethods(registered.Binding.Route, [method], async (HttpContext httpContext) =>
            {
                APIResult result = await invoker.InvokeAsync(httpContext, registered, httpContext.RequestAborted);
                if (httpContext.Response.HasStarted)
                {
                    return;
                }

                if (isSse && result.Success
                    && ActionBindingInputMapper.TryGetSessionId(ActionBindingInputMapper.BuildActionData(httpContext, registered), out Guid sessionId)
                    && channel.SessionExists(sessionId))
                {
                    httpContext.Response.ContentType = "text/event-stream";
                    await foreach (APIResult evt in channel.GetReader(sessionId).ReadAllAsync(httpContext.RequestAborted))
                    {
                        await SseHelper.WriteSse(httpContext.Response, evt);
                    }
                    return;
                }

                await writer.WriteAsync(httpContext, registered, result);
            })
            .WithName("binding-" + registered.BindingKey)
            .AllowAnonymous();
        }

        return endpoints;
    }
}
