/*
 * Holds the configuration key that names the L1 cache provider's default-plugin setting.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.L1Cache;

namespace TalteRex.Provider.L1Cache.Extensions;

public class L1CacheProviderOBROVIKConfiguration
{
    public string L1CacheProviderDefaultPlugin = "OBROVIK_PROVIDER_L1_CACHE_DEFAULT_PLUGIN";
}
