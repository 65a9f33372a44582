/*
 * Contract for the store behind the L2 cache. It works only with string keys and string values, so
 * anything else must be turned into a string before Set. Get and GetAndDelete report presence
 * through IsHit alongside a nullable value. Increment and RemoveByPrefix return long results.
 * ListKeys defaults to no prefix and a limit of 1000.
 */
namespace TalteRex.Abstractions.Providers.L2Cache;

public interface IL2CacheProviderPlugin
{
    /// <summary>
    /// Get
    /// </summary>
    Task<(bool IsHit, string? Value)> Get(string key, TimeSpan? slidingRefresh = null);

    /// <summary>
    /// Set
    /// </summary>
    Task Set(string key, string value, L2CacheExpiration expiration);

    /// <summary>
    /// Remove
    /// </summary>
    Task Remove(string key);

    /// <summary>
    /// GetAndDelete
    /// </summary>
    Task<(bool IsHit, string? Value)> GetAndDelete(string key);

    /// <summary>
    /// RemoveByPrefix
    /// </summary>
    Task<long> RemoveByPrefix(string prefix);

    /// <summary>
    /// Increment
    /// </summary>
    Task<long> Increment(string key, long by = 1);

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
    Task<L2CacheStats> GetStats();

    /// <summary>
    /// ListKeys
    /// </summary>
    Task<IReadOnlyList<string>> ListKeys(
        string? prefix = null,
        int limit = 1000
    );
}
