/*
 * Declares a cache whose plugin stores string values, unlike the L1 plugin's objects. It adds
 * read-and-delete and numeric increment alongside get, set, remove, purge, clear, stats and key
 * listing. The provider exposes each operation as an untyped call returning APIResult.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L2Cache;

public interface IL2CacheProvider
{
    Task<APIResult> Get(object obj);
    Task<APIResult> Set(object obj);
    Task<APIResult> Remove(object obj);
    Task<APIResult> GetAndDelete(object obj);
    Task<APIResult> Increment(object obj);
    Task<APIResult> Purge();
    Task<APIResult> ClearAll();
    Task<APIResult> GetCacheStats();
    Task<APIResult> ListCacheKeys();
}

public interface IL2CacheProviderPlugin
{
    /// <summary>
    /// Returns the value and <c>true</c> on hit; <c>(false, null)</c> on miss.
    /// When <paramref name="slidingRefresh" /> is non-null, also renew the key's
    /// TTL by that amount.
    /// </summary>
    Task<(bool found, string? value)> Get(string key, TimeSpan? slidingRefresh = null);

    /// <summary>
    /// Values are strings, so other types have to be turned into strings before Set. Every entry is
    /// stored with an L2CacheExpiration.
    /// </summary>
    Task Set(string key, string value, L2CacheExpiration expiration);

    Task Remove(string key);

    /// <summary>
    /// Reads and removes a key. Returns <c>(found, value)</c>;
    /// the value is null on miss.
    /// </summary>
    Task<(bool found, string? value)> GetAndDelete(string key);

    /// <summary>Removes every key starting with the given prefix. Returns the count removed.</summary>
    Task<long> RemoveByPrefix(string prefix);

    /// <summary>
    /// Adds <paramref name="by" /> to a numeric key. Negative values decrement.
    /// </summary>
    Task<long> Increment(string key, long by = 1);

    Task Purge();
    Task ClearAll();
    Task<L2CacheStats> GetStats();
    /// <summary>
    /// ListKeys accepts an optional prefix, null by default, and a limit of 1000 by default; the L1
    /// plugin's ListKeys takes neither.
    /// </summary>
    Task<IReadOnlyList<string>> ListKeys(string? prefix = null, int limit = 1000);
}
