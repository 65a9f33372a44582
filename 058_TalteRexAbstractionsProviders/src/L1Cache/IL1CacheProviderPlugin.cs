/*
 * Contract for the store behind an L1 cache. Entries are arbitrary objects, and a lookup reports
 * presence through IsHit in the returned tuple. Set always needs an explicit L1CacheExpiration.
 * RemoveByPrefix returns an int, where the L2 plugin returns a long.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

public interface IL1CacheProviderPlugin
{
    /// <summary>
    /// Get
    /// </summary>
    Task<(bool IsHit, object? TypedEntry)> Get(string key);

    /// <summary>
    /// Set
    /// </summary>
    Task Set(string key, object? entry, L1CacheExpiration expiration);

    /// <summary>
    /// Remove
    /// </summary>
    Task Remove(string key);

    /// <summary>
    /// RemoveByPrefix
    /// </summary>
    Task<int> RemoveByPrefix(string prefix);

    /// <summary>
    /// Purge
    /// </summary>
    Task Purge();

    /// <summary>
    /// ClearAll
    /// </summary>
    Task ClearAll();

    /// <summary>
    /// GetStats
    /// </summary>
    Task<L1CacheStats> GetStats();

    /// <summary>
    /// ListKeys
    /// </summary>
    Task<IReadOnlyList<string>> ListKeys();
}
