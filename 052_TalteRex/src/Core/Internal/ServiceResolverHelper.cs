/*
 * Finds the live instance of a component's main class among the services registered for its kind
 * (Info.Type APP, PLUGIN, PROVIDER or CORE), falling back to the class itself.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Internal;

internal static class ServiceResolverHelper
{
    public static object? ResolveComponentService(IServiceProvider serviceProvider, string componentType, Type mainType)
    {
        Type? serviceType = componentType.Trim().ToUpperInvariant() switch
        {
            "APP" or "APPLICATION" => typeof(ITalteRexApp),
            "PLUGIN" => typeof(ITalteRexPlugin),
            "PROVIDER" => typeof(ITalteRexProvider),
            "CORE" => typeof(ITalteRexCore),
            _ => null,
        };

        object? instance = serviceType == null
            ? null
            : serviceProvider.GetServices(serviceType).FirstOrDefault(mainType.IsInstanceOfType);
        return instance ?? serviceProvider.GetService(mainType);
    }
}
