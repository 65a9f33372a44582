/*
 * Declares the L2 cache operations that answer with an APIResult, adding get-and-delete and
 * increment to what the L1 provider offers. Requests arrive as untyped objects, so this interface
 * does not fix their shape. The L2 request models carry the fields the plugin methods take, such
 * as Key, SlidingRefresh, By and Expiration.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L2Cache;

public interface IL2CacheProvider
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
    /// GetAndDelete
    /// </summary>
    Task<APIResult> GetAndDelete(object obj);

    /// <summary>
    /// Increment
    /// </summary>
    Task<APIResult> Increment(object obj);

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
