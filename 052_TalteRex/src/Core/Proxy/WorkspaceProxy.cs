/*
 * The reverse proxy's parts for component dist files that are not on this host: the in-memory
 * route and cluster set ComponentProxyRouteLoader fills, the "WorkspaceProxy" settings, and the
 * transform that sends a components_proxy request to the configured remote base instead of the
 * placeholder destination.
 */
using Microsoft.Extensions.Options;
using Yarp.ReverseProxy.Configuration;
using Yarp.ReverseProxy.Transforms;
using Yarp.ReverseProxy.Transforms.Builder;

namespace TalteRex.Core.Proxy;

/// <summary>YARP's in-memory configuration, starting empty until the route loader updates it.</summary>
public sealed class InMemoryProxyConfigProvider : IProxyConfigProvider
{
    private readonly InMemoryConfigProvider _inner = new([], []);

    public IProxyConfig GetConfig() => _inner.GetConfig();

    public void Update(IReadOnlyList<RouteConfig> routes, IReadOnlyList<ClusterConfig> clusters) => _inner.Update(routes, clusters);
}

/// <summary>Settings section "WorkspaceProxy".</summary>
public sealed class WorkspaceProxyConfig
{
    /// <summary>Where component dist files are fetched from when they are not installed here; unset: the request is not proxied anywhere.</summary>
    public string? RemoteBaseUrl { get; set; }
}

public sealed class DynamicComponentTransformProvider(IOptionsMonitor<WorkspaceProxyConfig> options) : ITransformProvider
{
    public void ValidateRoute(TransformRouteValidationContext context)
    {
    }

    public void ValidateCluster(TransformClusterValidationContext context)
    {
    }

    public void Apply(TransformBuilderContext context)
    {
        if (context.Route.RouteId != "components_proxy")
        {
            return;
        }

        context.AddRequestTransform(transform =>
        {
            string? remoteBase = options.CurrentValue.RemoteBaseUrl;
            if (!string.IsNullOrWhiteSpace(remoteBase))
            {
                HttpRequest request = transform.HttpContext.Request;
                transform.ProxyRequest.RequestUri = new Uri(remoteBase.TrimEnd('/') + request.Path + request.QueryString);
            }
            return ValueTask.CompletedTask;
        });
    }
}
