/*
 * Declares the L1 cache operations that answer with an APIResult, unlike the plugin interface,
 * whose methods return raw values. Get, Set and Remove take an untyped request, while purge,
 * clear, stats and key listing take none.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L1Cache;

public interface IL1CacheProvider
{
    /// <summary>
    /// Get
    /// </summary>
    Task<APIResult> Get(object obj);

    /// <summary>
    /// Set
    /// </summary>
    Task<APIResult> Set(object obj);

    /// <summary>
    /// Remove
    /// </summary>
    Task<APIResult> Remove(object obj);

    /// <summary>
    /// Purge
    /// </summary>
    Task<APIResult> Purge();

    /// <summary>
    /// ClearAll
    /// </summary>
    Task<APIResult> ClearAll();

    /// <summary>
    /// GetCacheStats
    /// </summary>
    Task<APIResult> GetCacheStats();

    /// <summary>
    /// ListCacheKeys
    /// </summary>
    Task<APIResult> ListCacheKeys();
}
