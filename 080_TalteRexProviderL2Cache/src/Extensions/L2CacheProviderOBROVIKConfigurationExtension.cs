/*
 * Exposes the config key naming the default L2 cache plugin; L2Cache() returns a new instance per
 * call and ignores its receiver.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.L2Cache.Extensions
{
    public class L2CacheProviderOBROVIKConfiguration
    {
        public string L2CacheProviderDefaultPlugin = "OBROVIK_PROVIDER_L2_CACHE_DEFAULT_PLUGIN";
    }

    public static class L2CacheProviderOBROVIKConfigurationExtension
    {
        public static L2CacheProviderOBROVIKConfiguration L2Cache(this ProviderOBROVIKConfiguration ev) => new();
    }
}
