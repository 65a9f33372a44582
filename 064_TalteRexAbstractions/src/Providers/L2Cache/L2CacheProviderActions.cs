/*
 * Names the second-tier cache operations as strings, one field per operation from install through
 * key listing, and callers reach them through ProviderActions.L2Cache().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L2Cache;

public class L2CacheProviderActions
{
    public string Install = "OBROVIK_PROVIDER_L2_CACHE_INSTALL";
    public string Get = "OBROVIK_PROVIDER_L2_CACHE_GET";
    public string Set = "OBROVIK_PROVIDER_L2_CACHE_SET";
    public string Remove = "OBROVIK_PROVIDER_L2_CACHE_REMOVE";
    public string GetAndDelete = "OBROVIK_PROVIDER_L2_CACHE_GET_AND_DELETE";
    public string Increment = "OBROVIK_PROVIDER_L2_CACHE_INCREMENT";
    public string Purge = "OBROVIK_PROVIDER_L2_CACHE_PURGE";
    public string ClearAll = "OBROVIK_PROVIDER_L2_CACHE_CLEAR_ALL";
    public string GetCacheStats = "OBROVIK_PROVIDER_L2_CACHE_GET_CACHE_STATS";
    public string ListCacheKeys = "OBROVIK_PROVIDER_L2_CACHE_LIST_CACHE_KEYS";
}

public static class L2CacheProviderActionsExtension
{
    /// <summary>
    /// Each call returns a fresh instance, so an assignment to one of these mutable fields is not
    /// seen by later callers.
    /// </summary>
    public static L2CacheProviderActions L2Cache(this ProviderActions ev) => new() { };
}
