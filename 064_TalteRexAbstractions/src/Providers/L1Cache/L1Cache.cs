/*
 * Declares a cache whose plugin stores entries as plain objects, while the provider wraps every
 * operation, including stats and key listing, in APIResult.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L1Cache;

public interface IL1CacheProvider
{
    Task<APIResult> Get(object obj);
    Task<APIResult> Set(object obj);
    Task<APIResult> Remove(object obj);
    Task<APIResult> Purge();
    Task<APIResult> ClearAll();
    Task<APIResult> GetCacheStats();
    Task<APIResult> ListCacheKeys();
}

public interface IL1CacheProviderPlugin
{
    /// <summary>Returns the raw entry and <c>true</c> on hit; <c>(false, null)</c> on miss.</summary>
    Task<(bool found, object? entry)> Get(string key);

    /// <summary>
    /// Every entry is stored with an L1CacheExpiration.
    /// </summary>
    Task Set(string key, object entry, L1CacheExpiration expiration);

    Task Remove(string key);
    /// <summary>
    /// RemoveByPrefix returns an int count here, whereas the L2 plugin returns a long.
    /// </summary>
    Task<int> RemoveByPrefix(string prefix);
    Task Purge();
    Task ClearAll();
    Task<L1CacheStats> GetStats();
    Task<IReadOnlyList<string>> ListKeys();
}
