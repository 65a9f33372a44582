/*
 * Names the action strings for L1 operations, each with the OBROVIK_PROVIDER_L1_CACHE_ prefix. There
 * is no get-and-delete or increment action, matching the L1 interfaces. ev.L1Cache() returns a new
 * instance on every call, so changing its writable fields affects no other caller.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L1Cache;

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
    public static L1CacheProviderActions L1Cache(this ProviderActions ev)
    {
        return new();
    }
}
