/*
 * Registers one YARP route in an in-memory provider that sends any path under
 * /components/{type}/{name}/{version}/dist/ to the remotes cluster, whose single destination is
 * loopback port 1.
 */
using Yarp.ReverseProxy.Configuration;

namespace TalteRex.Core.Proxy;

public static class ComponentProxyRouteLoader
{
    public static void LoadComponentRemoteRoutes(InMemoryProxyConfigProvider proxyConfig)
    {
        // Order 1000 makes YARP try this route after any route with a smaller Order.
        var routes = new List<RouteConfig>
        {
            new()
            {
                RouteId = "components_proxy",
                Match = new RouteMatch
                {
                    Path = "/components/{component_type}/{component_name}/{version}/dist/{**rest}"
                },
                ClusterId = "remotes",
                Transforms = new List<IReadOnlyDictionary<string, string>>().AsReadOnly(),
                Order = 1000
            }
        };

        var destinations = new Dictionary<string, DestinationConfig>
        {
            ["dummy"] = new() { Address = "http://127.0.0.1:1/" }
        };

        var clusters = new List<ClusterConfig>
        {
            new()
            {
                ClusterId = "remotes",
                Destinations = destinations
            }
        };

        // Update replaces the provider's whole route and cluster set.
        proxyConfig.Update(routes, clusters);
    }
}
