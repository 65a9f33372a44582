/*
 * Lets the provider configuration expose the L1 cache provider's settings; each call returns a new
 * instance.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.L1Cache;

namespace TalteRex.Provider.L1Cache.Extensions;
public static class L1CacheProviderOBROVIKConfigurationExtension
{
    public static L1CacheProviderOBROVIKConfiguration L1Cache(this ProviderOBROVIKConfiguration ev)
    {
        return new L1CacheProviderOBROVIKConfiguration();
    }
}
