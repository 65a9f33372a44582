/*
 * The L2 cache plugin: keeps string entries in a Redis server named by the connection string
 * OBROVIK_PLUGIN_L2_CACHE_HMS_CONNECTION_STRING (the environment first, then the component's
 * secret), so they are shared between processes and outlive them. The connection opens on first
 * use and again after it failed; hits, misses and failed calls are counted for the stats.
 */
using StackExchange.Redis;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.L2Cache;

namespace TalteRex.Plugin.L2Cache.Hms;

public class HmsL2CachePlugin(IComponentContext componentContext) : TalteRexPluginBase, IL2CacheProviderPlugin
{
    private const string ConnectionStringKey = "OBROVIK_PLUGIN_L2_CACHE_HMS_CONNECTION_STRING";

    private readonly IComponentContext _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in HmsL2CachePlugin");
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private ConnectionMultiplexer? _connection;
    private long _hits;
    private long _misses;
    private long _failures;

    public override string GetCode() => "OBROVIK_PLUGIN_L2_CACHE_HMS";

    public override string GetProvider() => "OBROVIK_PROVIDER_L2_CACHE";

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public Task<(bool found, string? value)> Get(string key, TimeSpan? slidingRefresh = null) => Run(async db =>
    {
        RedisValue value = slidingRefresh.HasValue
            ? await db.StringGetSetExpiryAsync(key, slidingRefresh.Value)
            : await db.StringGetAsync(key);
        return Counted(value);
    });

    public Task Set(string key, string value, L2CacheExpiration expiration) => Run(db =>
    {
        // Never, or a duration left out, keeps the entry until it is removed; a sliding entry
        // starts with its duration and is renewed by a Get that asks for it.
        TimeSpan? ttl = expiration?.Type == L2CacheExpiration.ExpirationType.Never ? null : expiration?.Duration;
        return ttl.HasValue ? db.StringSetAsync(key, value, ttl.Value) : db.StringSetAsync(key, value);
    });

    public Task Remove(string key) => Run(db => db.KeyDeleteAsync(key));

    public Task<(bool found, string? value)> GetAndDelete(string key) => Run(async db => Counted(await db.StringGetDeleteAsync(key)));

    public Task<long> RemoveByPrefix(string prefix) => Run(async db =>
    {
        RedisKey[] keys = await ScanKeys(db, prefix, int.MaxValue);
        return keys.Length == 0 ? 0 : await db.KeyDeleteAsync(keys);
    });

    public Task<long> Increment(string key, long by = 1) => Run(db => db.StringIncrementAsync(key, by));

    /// <summary>
    /// Redis drops expired entries itself; a full scan makes it reclaim every expired key it meets.
    /// </summary>
    public Task Purge() => Run(db => ScanKeys(db, "", int.MaxValue));

    public Task ClearAll() => RemoveByPrefix("");

    public Task<L2CacheStats> GetStats()
    {
        return Task.FromResult(new L2CacheStats
        {
            Hits = Interlocked.Read(ref _hits),
            Misses = Interlocked.Read(ref _misses),
            Failures = Interlocked.Read(ref _failures),
            IsConnected = _connection?.IsConnected ?? false
        });
    }

    public Task<IReadOnlyList<string>> ListKeys(string? prefix = null, int limit = 1000) => Run(async db =>
    {
        IReadOnlyList<string> keys = (await ScanKeys(db, prefix ?? "", limit)).Select(k => k.ToString()).OrderBy(k => k, StringComparer.Ordinal).ToList();
        return keys;
    });

    private (bool found, string? value) Counted(RedisValue value)
    {
        Interlocked.Increment(ref value.HasValue ? ref _hits : ref _misses);
        return value.HasValue ? (true, value.ToString()) : (false, null);
    }

    /// <summary>The keys starting with prefix, at most limit of them, found by SCAN on every server.</summary>
    private async Task<RedisKey[]> ScanKeys(IDatabase db, string prefix, int limit)
    {
        // Glob characters in the prefix are escaped so they match themselves.
        string pattern = string.Concat(prefix.Select(c => "*?[]\\".Contains(c) ? "\\" + c : c.ToString())) + "*";
        var keys = new List<RedisKey>();
        foreach (IServer server in db.Multiplexer.GetServers())
        {
            await foreach (RedisKey key in server.KeysAsync(db.Database, pattern))
            {
                if (keys.Count >= limit) return [.. keys];
                keys.Add(key);
            }
        }
        return [.. keys];
    }

    private async Task<T> Run<T>(Func<IDatabase, Task<T>> operation)
    {
        try
        {
            return await operation((await Connect()).GetDatabase());
        }
        catch
        {
            Interlocked.Increment(ref _failures);
            throw;
        }
    }

    private async Task<ConnectionMultiplexer> Connect()
    {
        if (_connection is { IsConnected: true }) return _connection;
        await _connectLock.WaitAsync();
        try
        {
            if (_connection is { IsConnected: true }) return _connection;
            string? connectionString = _componentContext.Environment.GetEnv(ConnectionStringKey);
            if (string.IsNullOrWhiteSpace(connectionString))
                connectionString = await _componentContext.Config.GetSecret(GetCode(), ConnectionStringKey);
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException($"{ConnectionStringKey} is not set");

            _connection?.Dispose();
            _connection = await ConnectionMultiplexer.ConnectAsync(connectionString);
            return _connection;
        }
        finally
        {
            _connectLock.Release();
        }
    }
}
