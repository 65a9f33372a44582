/*
 * Installs one reverse-proxy route for paths of the form components/type/name/version/dist/rest
 * and sends them to the remotes cluster, whose only destination is the fixed loopback address
 * below. Update replaces the provider's whole route and cluster set.
 */
using Yarp.ReverseProxy.Configuration;

namespace TalteRex.Core.Proxy;

public static class ComponentProxyRouteLoader
{
    public static void LoadComponentRemoteRoutes(
        InMemoryProxyConfigProvider proxyConfig)
    {
        // No transforms are set, so the request path is forwarded unchanged. Order 1000 lets
        // routes with a lower Order value win when both match.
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

        var clusters = new List<ClusterConfig>
        {
            new()
            {
                ClusterId = "remotes",
                Destinations = new Dictionary<string, DestinationConfig>
                {
                    {
                        "dummy",
                        new DestinationConfig
                        {
                            Address = "http://127.0.0.1:1/"
                        }
                    }
                }
            }
        };

        proxyConfig.Update(routes, clusters);
    }
}
