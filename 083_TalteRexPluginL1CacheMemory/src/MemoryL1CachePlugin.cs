/*
 * The L1 cache plugin: keeps entries as the objects themselves in this process's memory, in the
 * framework's MemoryCache, and counts hits and misses for the stats.
 */
using Microsoft.Extensions.Caching.Memory;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.L1Cache;

namespace TalteRex.Plugin.L1Cache.Memory;

/// <summary>The host builds every component with its context; this plugin keeps nothing from it.</summary>
public class MemoryL1CachePlugin(IComponentContext componentContext) : TalteRexPluginBase, IL1CacheProviderPlugin
{
    private readonly MemoryCache _cache = new(new MemoryCacheOptions());
    private long _hits;
    private long _misses;

    public override string GetCode() => "OBROVIK_PLUGIN_L1_CACHE_MEMORY";

    public override string GetProvider() => "OBROVIK_PROVIDER_L1_CACHE";

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public Task<(bool found, object? entry)> Get(string key)
    {
        bool found = _cache.TryGetValue(key, out object? entry);
        Interlocked.Increment(ref found ? ref _hits : ref _misses);
        return Task.FromResult((found, entry));
    }

    public Task Set(string key, object entry, L1CacheExpiration expiration)
    {
        var options = new MemoryCacheEntryOptions();
        // Never, or a duration left out, keeps the entry until it is removed.
        if (expiration?.Duration is TimeSpan duration && expiration.Type != L1CacheExpiration.ExpirationType.Never)
        {
            if (expiration.Type == L1CacheExpiration.ExpirationType.Sliding)
                options.SlidingExpiration = duration;
            else
                options.AbsoluteExpirationRelativeToNow = duration;
        }
        _cache.Set(key, entry, options);
        return Task.CompletedTask;
    }

    public Task Remove(string key)
    {
        _cache.Remove(key);
        return Task.CompletedTask;
    }

    public Task<int> RemoveByPrefix(string prefix)
    {
        var keys = _cache.Keys.OfType<string>().Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        keys.ForEach(_cache.Remove);
        return Task.FromResult(keys.Count);
    }

    /// <summary>Drops the entries that have expired; live ones stay.</summary>
    public Task Purge()
    {
        _cache.Compact(0);
        return Task.CompletedTask;
    }

    public Task ClearAll()
    {
        _cache.Clear();
        return Task.CompletedTask;
    }

    public Task<L1CacheStats> GetStats()
    {
        return Task.FromResult(new L1CacheStats
        {
            KeyCount = _cache.Count,
            Hits = Interlocked.Read(ref _hits),
            Misses = Interlocked.Read(ref _misses)
        });
    }

    public Task<IReadOnlyList<string>> ListKeys()
    {
        IReadOnlyList<string> keys = _cache.Keys.OfType<string>().OrderBy(k => k, StringComparer.Ordinal).ToList();
        return Task.FromResult(keys);
    }
}
