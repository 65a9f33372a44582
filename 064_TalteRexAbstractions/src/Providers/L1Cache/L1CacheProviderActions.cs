/*
 * Holds the message keys for L1 cache operations, one string field each. The extension method
 * exposes them on a ProviderActions value as ev.L1Cache().Get.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

using TalteRex.Abstractions.Core;

public class L1CacheProviderActions
{
    public string Install = "OBROVIK_PROVIDER_L1_CACHE_INSTALL";
    public string Get = "OBROVIK_PROVIDER_L1_CACHE_GET";
    public string Set = "OBROVIK_PROVIDER_L1_CACHE_SET";
    public string Remove = "OBROVIK_PROVIDER_L1_CACHE_REMOVE";
    public string Purge = "OBROVIK_PROVIDER_L1_CACHE_PURGE";
    public string ClearAll = "OBROVIK_PROVIDER_L1_CACHE_CLEAR_ALL";
    public string GetCacheStats = "OBROVIK_PROVIDER_L1_CACHE_GET_CACHE_STATS";
    public string ListCacheKeys = "OBROVIK_PROVIDER_L1_CACHE_LIST_CACHE_KEYS";
}
    
public static class L1CacheProviderActionsExtension
{
    /// <summary>
    /// Builds a new holder on every call, so a change to one of its fields never carries over to
    /// the next call.
    /// </summary>
    public static L1CacheProviderActions L1Cache(this ProviderActions ev)
    {
        return new L1CacheProviderActions();
    }
}
