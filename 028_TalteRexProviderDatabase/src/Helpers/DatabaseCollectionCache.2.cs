/*
 * Caches database query results and collection metadata in optional L1 and L2 cache tiers, reached
 * through the component context's action runner. Cache keys embed a version token per collection
 * or for the metadata schema. Writers rotate that token, so older entries can no longer be
 * reached, and then purge matching L1 prefixes. Readers fetch the current token, or mint one if
 * none exists, before building a key. Concurrent identical mints, query loads and metadata loads
 * in one process share a single task through static in-flight dictionaries. Every tier call that
 * fails is logged and treated as a miss or a skipped write.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.L1Cache;
using TalteRex.Abstractions.Providers.L2Cache;
using TalteRex.Abstractions.Providers.LayeredCache;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Database.Helpers
{
    /// <summary>
    /// Component-private caching helper. Holds the component context used to reach the L1/L2
    /// cache providers and all cache key / version-token logic.
    /// </summary>
    internal sealed class DatabaseCollectionCache
    {
        /// <summary>
        /// Coalesces concurrent version mints for the same key within this process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<string>>> VersionMintInFlight = new();
        /// <summary>
        /// Static, so every instance in the process shares it: concurrent loads for the same query
        /// key await one factory call. The entry is removed once that call completes.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<CachedQueryPayload?>>> QueryInFlight = new();
        /// <summary>
        /// The metadata counterpart of QueryInFlight. Values are typed as object so one dictionary
        /// can serve every T passed to GetOrCreateMetaAsync.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<object?>>> MetaInFlight = new();
        /// <summary>
        /// Process-wide copy of the version tokens, written on every mint and on every remote read.
        /// Keys compare ordinally, so version keys are case-sensitive here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> LocalVersionTokens = new(StringComparer.Ordinal);

        /// <summary>
        /// Meta resolved from the collection information row.
        /// <c>ExcludeAttributesInGet</c> is cached so selectivity filtering needs no extra round-trip.
        /// </summary>
        private sealed record CollectionCacheMeta(
            CacheProfile Profile,
            string Binding,
            string? CacheMarker,
            string? ExcludeAttributesInGet);

        private readonly IComponentContext _context;
        private readonly ILogger _logger;
        /// <summary>
        /// Per-instance map from collection name to its resolved meta. It ignores case, so "Orders"
        /// and "orders" share one entry and a later row overwrites an earlier one.
        /// </summary>
        private readonly ConcurrentDictionary<string, CollectionCacheMeta> _collectionMeta =
            new(StringComparer.OrdinalIgnoreCase);

        internal DatabaseCollectionCache(IComponentContext context, ILogger logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// True when at least one tier is present. Callers use it to skip caching entirely and go
        /// straight to their factory.
        /// </summary>
        internal bool HasAnyTier => _context.IsProviderAvailable(TalteRexProviderType.L1Cache)
                                    || _context.IsProviderAvailable(TalteRexProviderType.L2Cache);

        internal bool UseL1 => _context.IsProviderAvailable(TalteRexProviderType.L1Cache);
        internal bool UseL2 => _context.IsProviderAvailable(TalteRexProviderType.L2Cache);

        /// <summary>
        /// Called after a schema mint so the next profile or exclude lookup reloads the information
        /// rows.
        /// </summary>
        internal void ClearCollectionMeta() => _collectionMeta.Clear();

        /// <summary>
        /// Returns the cached profile when one is known. Otherwise it loads every information row,
        /// refreshes the whole map, and looks the collection up again. A collection still absent
        /// after that gets CacheProfile.None and is not remembered, so each later call reloads the
        /// rows.
        /// </summary>
        internal async Task<CacheProfile> ResolveCollectionProfileAsync(
            string collection,
            Func<Task<List<Dictionary<string, object>>>> loadCollectionInformationRows)
        {
            if (_collectionMeta.TryGetValue(collection, out var meta))
            {
                return meta.Profile;
            }

            var rows = await loadCollectionInformationRows();
            RefreshCollectionMeta(rows);

            return _collectionMeta.TryGetValue(collection, out var resolved)
                ? resolved.Profile
                : CacheProfile.None;
        }

        /// <summary>
        /// Rows lacking a non-blank "Collection" value are skipped. The raw "Cache" text is kept as
        /// CacheMarker next to its parsed profile, and Binding goes through
        /// DatabaseSchemaNames.Resolve with the collection name. Existing entries are overwritten,
        /// never removed, so collections dropped from the rows keep their old meta until
        /// ClearCollectionMeta runs.
        /// </summary>
        internal void RefreshCollectionMeta(IEnumerable<Dictionary<string, object>> rows)
        {
            foreach (var row in rows)
            {
                if (!row.TryGetValue("Collection", out var collectionObj) || string.IsNullOrWhiteSpace(collectionObj?.ToString()))
                {
                    continue;
                }

                var name = collectionObj.ToString()!;
                var cacheRaw = row.GetValueOrDefault("Cache")?.ToString();
                var binding = DatabaseSchemaNames.Resolve(name, row.GetValueOrDefault("Binding")?.ToString());
                var exclude = row.GetValueOrDefault("ExcludeAttributesInGet")?.ToString();
                _collectionMeta[name] = new CollectionCacheMeta(
                    CacheProfiles.Parse(cacheRaw),
                    binding,
                    cacheRaw,
                    exclude);
            }
        }

        /// <summary>
        /// Reloads rows only when the collection has no entry yet. It returns null when the
        /// collection stays unknown or has no exclude value.
        /// </summary>
        internal async Task<string?> GetExcludeAttributesAsync(
            string collection,
            Func<Task<List<Dictionary<string, object>>>> loadCollectionInformationRows)
        {
            // This collection name returns null at once, with no lookup or row load.
            if (collection == "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION")
            {
                return null;
            }

            if (!_collectionMeta.ContainsKey(collection))
            {
                RefreshCollectionMeta(await loadCollectionInformationRows());
            }

            return _collectionMeta.TryGetValue(collection, out var meta)
                ? meta.ExcludeAttributesInGet
                : null;
        }

        /// <summary>
        /// Builds a digest of the caller's permissions that becomes part of query keys. Requests
        /// share cached results only when both their policy conditions and their role sets match.
        /// With no conditions and no roles, parts holds only "r:none" and the result is
        /// Hash("r:none").
        /// </summary>
        internal static string BuildPermDigest(Microsoft.AspNetCore.Http.HttpContext? http)
        {
            var parts = new List<string>();

            // Conditions are added only when the item is present, has this exact dictionary type
            // and is non-empty; anything else adds no "p:" part.
            if (http?.Items["PolicyConditions"] is Dictionary<string, object?> pc && pc.Count > 0)
            {
                // Sorting by key ordinally makes the canonical form independent of insertion
                // order, so {b,a} and {a,b} hash the same.
                var sorted = pc.OrderBy(k => k.Key, StringComparer.Ordinal)
                    .ToDictionary(k => k.Key, k => k.Value);
                parts.Add("p:" + CollectionCacheKeys.Hash(CollectionCacheKeys.Canonicalize(sorted)));
            }

            parts.Add("r:" + ResolveRoleDigest(http));
            return CollectionCacheKeys.Hash(string.Join('|', parts));
        }

        /// <summary>
        /// Yields "none" when there is no context, no user, or no role claims; otherwise it yields
        /// a hash of the sorted roles.
        /// </summary>
        private static string ResolveRoleDigest(Microsoft.AspNetCore.Http.HttpContext? http)
        {
            if (http?.User is null)
            {
                return "none";
            }

            // Claim order is normalised: roles "Editor" then "Admin" join as "Admin,Editor", the
            // same as the reverse order.
            var roles = string.Join(',',
                http.User
                    .FindAll(System.Security.Claims.ClaimTypes.Role)
                    .Select(c => c.Value)
                    .OrderBy(v => v, StringComparer.Ordinal));
            return string.IsNullOrEmpty(roles) ? "none" : CollectionCacheKeys.Hash(roles);
        }

        /// <summary>
        /// Bundles everything that tells one query apart into an anonymous object, which
        /// CollectionQueryKey folds into the key. excludeAttributes is included so results with
        /// different projections don't share an entry.
        /// </summary>
        internal static object BuildQueryFingerprint(
            string kind,
            List<DatabaseQuerySearchItem>? parameters,
            SelectSettings? selectSettings,
            string? excludeAttributes)
        {
            return new
            {
                kind,
                parameters,
                selectSettings,
                excludeAttributes,
            };
        }

        /// <summary>
        /// The local token is trusted only when L2 is absent. With L2 present the shared tier is
        /// read on every call, so rotations made by other processes are picked up.
        /// </summary>
        internal async Task<string> ReadOrMintCollectionVersionAsync(string collection)
        {
            var versionKey = CollectionCacheKeys.CollectionVersionKey(collection);
            if (!UseL2 && LocalVersionTokens.TryGetValue(versionKey, out var local) && !string.IsNullOrWhiteSpace(local))
            {
                return local;
            }

            // Checks L1 and then L2. A token found there replaces the local copy, keeping this
            // process in step with the latest remote value.
            var remote = await TryGetStringAsync(versionKey);
            if (!string.IsNullOrWhiteSpace(remote))
            {
                LocalVersionTokens[versionKey] = remote;
                return remote;
            }

            // Nothing is stored anywhere, so a new token is minted. ExecutionAndPublication makes
            // concurrent callers for this key await one MintVersionAsync call instead of each
            // writing a different token.
            var lazy = VersionMintInFlight.GetOrAdd(
                versionKey,
                _ => new Lazy<Task<string>>(
                    () => MintVersionAsync(versionKey, CollectionCacheKeys.NewVersionToken()),
                    LazyThreadSafetyMode.ExecutionAndPublication));

            try
            {
                return await lazy.Value;
            }
            finally
            {
                // Removed even when the mint throws, so the next caller with no token starts a
                // fresh mint rather than reusing a finished or faulted task.
                VersionMintInFlight.TryRemove(versionKey, out _);
            }
        }

        internal async Task MintCollectionVersionAsync(string binding, string collection)
        {
            // Rotate the version token so every cached query of the collection misses on the next read.
            var versionKey = CollectionCacheKeys.CollectionVersionKey(collection);
            // Query keys contain the version, so after this token is stored, reads build new keys
            // and older entries in either tier are no longer reached.
            var newToken = CollectionCacheKeys.NewVersionToken();
            await MintVersionAsync(versionKey, newToken);

            // Old entries under the previous version would otherwise linger in L1 until they
            // expire. The purge frees them at once, for this binding and collection only.
            await PurgeL1PrefixAsync(CollectionCacheKeys.CollectionQueryPrefix(binding, collection));
        }

        /// <summary>
        /// Read the metadata-schema version token (local only when L2 is unavailable, then L1/L2),
        /// minting one on demand if it doesn't exist yet.
        /// </summary>
        internal async Task<string> ReadOrMintSchemaVersionAsync()
        {
            // Same read-local, read-remote, then mint sequence as for collection versions, but on
            // the single key shared by all metadata.
            var versionKey = CollectionCacheKeys.MetaSchemaVersionKey();
            if (!UseL2 && LocalVersionTokens.TryGetValue(versionKey, out var local) && !string.IsNullOrWhiteSpace(local))
            {
                return local;
            }

            var remote = await TryGetStringAsync(versionKey);
            if (!string.IsNullOrWhiteSpace(remote))
            {
                LocalVersionTokens[versionKey] = remote;
                return remote;
            }

            // Concurrent callers that all miss share one minted schema token.
            var lazy = VersionMintInFlight.GetOrAdd(
                versionKey,
                _ => new Lazy<Task<string>>(
                    () => MintVersionAsync(versionKey, CollectionCacheKeys.NewVersionToken()),
                    LazyThreadSafetyMode.ExecutionAndPublication));

            try
            {
                return await lazy.Value;
            }
            finally
            {
                VersionMintInFlight.TryRemove(versionKey, out _);
            }
        }

        /// <summary>
        /// Mints a new schema version, clears local collection meta, and purges L1 meta entries.
        /// </summary>
        internal async Task MintSchemaVersionAsync()
        {
            // Rotating this token changes every MetaKey, so metadata cached under the old schema
            // version stops being read.
            var versionKey = CollectionCacheKeys.MetaSchemaVersionKey();
            var newToken = CollectionCacheKeys.NewVersionToken();
            await MintVersionAsync(versionKey, newToken);
            // Local collection meta is dropped too, so profiles and exclude lists are reloaded
            // from the information rows.
            ClearCollectionMeta();
            // Purges by the "meta:" prefix, which assumes MetaKey builds keys under that prefix.
            await PurgeL1PrefixAsync("meta:");
        }

        /// <summary>
        /// Returns null without touching any tier when the profile is None or no tier exists.
        /// Otherwise it looks up the key for the current collection version.
        /// </summary>
        internal async Task<CachedQueryPayload?> TryGetQueryAsync(
            string binding,
            string collection,
            CacheProfile profile,
            object queryFingerprint,
            string permDigest)
        {
            if (profile == CacheProfile.None || !HasAnyTier)
            {
                return null;
            }

            var version = await ReadOrMintCollectionVersionAsync(collection);
            var key = CollectionCacheKeys.CollectionQueryKey(binding, collection, version, queryFingerprint, permDigest);
            return await TryGetPayloadAsync(key, profile);
        }

        /// <summary>
        /// Writes under the key for the current version. A version rotated between the read and
        /// this store sends the entry to the new key.
        /// </summary>
        internal async Task StoreQueryAsync(
            string binding,
            string collection,
            CacheProfile profile,
            object queryFingerprint,
            string permDigest,
            CachedQueryPayload payload)
        {
            if (profile == CacheProfile.None || !HasAnyTier)
            {
                return;
            }

            var version = await ReadOrMintCollectionVersionAsync(collection);
            var key = CollectionCacheKeys.CollectionQueryKey(binding, collection, version, queryFingerprint, permDigest);
            await StorePayloadAsync(key, profile, payload);
        }

        /// <summary>
        /// Read-through cache. It bypasses caching for profile None or when no tier exists, tries
        /// an existing entry, and otherwise runs the factory once per key across concurrent callers
        /// and stores a non-null result.
        /// </summary>
        internal async Task<CachedQueryPayload?> GetOrCreateQueryAsync(
            string binding,
            string collection,
            CacheProfile profile,
            object queryFingerprint,
            string permDigest,
            Func<Task<CachedQueryPayload?>> factory)
        {
            if (profile == CacheProfile.None || !HasAnyTier)
            {
                return await factory();
            }

            var existing = await TryGetQueryAsync(binding, collection, profile, queryFingerprint, permDigest);
            if (existing is not null)
            {
                return existing;
            }

            // The key is rebuilt with a freshly read version; if the version rotated since the
            // lookup, the load is stored under the new key.
            var version = await ReadOrMintCollectionVersionAsync(collection);
            var key = CollectionCacheKeys.CollectionQueryKey(binding, collection, version, queryFingerprint, permDigest);

            // Only the first caller's factory runs; later callers with the same key await its
            // result. A factory exception reaches every waiter, and a null result is returned but
            // not stored.
            var lazy = QueryInFlight.GetOrAdd(
                key,
                _ => new Lazy<Task<CachedQueryPayload?>>(async () =>
                {
                    var loaded = await factory();
                    if (loaded is not null)
                    {
                        await StorePayloadAsync(key, profile, loaded);
                    }
                    return loaded;
                }, LazyThreadSafetyMode.ExecutionAndPublication));

            try
            {
                return await lazy.Value;
            }
            finally
            {
                // Clearing the entry lets a later miss trigger a new load instead of receiving a
                // stale completed task.
                QueryInFlight.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Caches metadata objects for all tiers under a key built from kind, id and the schema
        /// version. Unlike queries it has no profile argument and always uses
        /// CacheProfiles.MetaProfile.
        /// </summary>
        internal async Task<T?> GetOrCreateMetaAsync<T>(string kind, string id, Func<Task<T?>> factory)
            where T : class
        {
            if (!HasAnyTier)
            {
                return await factory();
            }

            var schemaVersion = await ReadOrMintSchemaVersionAsync();
            var key = CollectionCacheKeys.MetaKey(kind, id, schemaVersion);

            var existing = await TryGetTypedAsync<T>(key, CacheProfiles.MetaProfile);
            if (existing is not null)
            {
                return existing;
            }

            // Shares one load per key. The factory result is stored only when non-null.
            var lazy = MetaInFlight.GetOrAdd(
                key,
                _ => new Lazy<Task<object?>>(async () =>
                {
                    var loaded = await factory();
                    if (loaded is not null)
                    {
                        await StoreTypedAsync(key, CacheProfiles.MetaProfile, loaded);
                    }
                    return (object?)loaded;
                }, LazyThreadSafetyMode.ExecutionAndPublication));

            try
            {
                // The await completes first and the cast follows. If a value of another type were
                // shared under the same key, the cast would yield null.
                return await lazy.Value as T;
            }
            finally
            {
                MetaInFlight.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Write token locally, then persist it to L1/L2 without expiry.
        /// Local write happens first so same-process reads see the new token even when L2 is absent or lagging.
        /// </summary>
        private async Task<string> MintVersionAsync(string versionKey, string token)
        {
            LocalVersionTokens[versionKey] = token;
            // Version tokens are stored without expiry, regardless of the Version profile's TTLs,
            // so a token only changes through an explicit rotation.
            await SetStringAsync(versionKey, token, CacheProfile.Version, versionNeverExpires: true);
            return token;
        }

        /// <summary>
        /// Looks in L1 and then L2. A profile with no definition counts as a miss.
        /// </summary>
        private async Task<CachedQueryPayload?> TryGetPayloadAsync(string key, CacheProfile profile)
        {
            if (CacheProfiles.Get(profile) is not { } definition)
            {
                return null;
            }

            if (UseL1)
            {
                try
                {
                    var result = await _context.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().L1Cache().Get,
                        Data = new GetL1CacheModel { Key = key }
                    });

                    if (result.Success && result.Data is CachedQueryPayload payload)
                    {
                        // Hands the caller a copy, so changes to the returned records don't alter
                        // the object held in L1.
                        return ClonePayload(payload);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "L1 get failed for {Key}; treating as miss", key);
                }
            }

            if (UseL2)
            {
                try
                {
                    var result = await _context.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().L2Cache().Get,
                        Data = new GetL2CacheModel { Key = key }
                    });

                    if (result.Success && result.Data is not null)
                    {
                        // Each L2 read deserializes a new object. A separate clone goes to L1, so
                        // the returned payload and the back-filled entry are not shared.
                        var payload = CachePayloadSerializer.DeserializeTyped<CachedQueryPayload>(result.Data.ToString(), true);

                        // Back-fills L1 with the profile's L1 settings, so the next read in this
                        // process is served from memory.
                        if (payload is not null && UseL1 && definition.L1 is not null)
                        {
                            await TrySetL1Async(key, ClonePayload(payload), definition.L1);
                        }

                        return payload;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "L2 get failed for {Key}; treating as miss", key);
                }
            }

            return null;
        }

        private async Task StorePayloadAsync(string key, CacheProfile profile, CachedQueryPayload payload)
        {
            if (CacheProfiles.Get(profile) is not { } definition)
            {
                return;
            }

            // One clone detaches the cache from the caller's payload. The same clone is passed to
            // both tiers: L2 receives its serialized form, and L1 receives it as the entry.
            var stored = ClonePayload(payload);
            if (UseL1 && definition.L1 is not null)
            {
                await TrySetL1Async(key, stored, definition.L1);
            }

            if (UseL2 && definition.L2 is not null)
            {
                await TrySetL2Async(key, stored, definition.L2);
            }
        }

        /// <summary>
        /// Generic version of TryGetPayloadAsync for metadata. An L1 hit is returned as the stored
        /// result with no clone, and only when it is already of type T.
        /// </summary>
        private async Task<T?> TryGetTypedAsync<T>(string key, CacheProfile profile) where T : class
        {
            if (CacheProfiles.Get(profile) is not { } definition)
            {
                return null;
            }

            if (UseL1)
            {
                try
                {
                    var result = await _context.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().L1Cache().Get,
                        Data = new GetL1CacheModel { Key = key }
                    });

                    if (result.Success && result.Data is T typed)
                    {
                        return typed;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "L1 get failed for {Key}; treating as miss", key);
                }
            }

            if (UseL2)
            {
                try
                {
                    var result = await _context.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().L2Cache().Get,
                        Data = new GetL2CacheModel { Key = key }
                    });

                    if (result.Success && result.Data is not null)
                    {
                        // The tier returns a string form that is deserialized into T. A result
                        // that fails to deserialize returns null and is not written back to L1.
                        var typed = CachePayloadSerializer.DeserializeTyped<T>(result.Data.ToString(), true);

                        if (typed is not null && UseL1 && definition.L1 is not null)
                        {
                            await TrySetL1Async(key, typed, definition.L1);
                        }

                        return typed;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "L2 get failed for {Key}; treating as miss", key);
                }
            }

            return null;
        }

        /// <summary>
        /// Writes to each configured tier without cloning, unlike StorePayloadAsync.
        /// </summary>
        private async Task StoreTypedAsync<T>(string key, CacheProfile profile, T value) where T : class
        {
            if (CacheProfiles.Get(profile) is not { } definition)
            {
                return;
            }

            if (UseL1 && definition.L1 is not null)
            {
                await TrySetL1Async(key, value, definition.L1);
            }

            if (UseL2 && definition.L2 is not null)
            {
                await TrySetL2Async(key, value, definition.L2);
            }
        }

        /// <summary>
        /// Reads raw strings, used only for version tokens. Null means both tiers missed, failed or
        /// are absent.
        /// </summary>
        private async Task<string?> TryGetStringAsync(string key)
        {
            if (UseL1)
            {
                try
                {
                    var result = await _context.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().L1Cache().Get,
                        Data = new GetL1CacheModel { Key = key }
                    });

                    if (result.Success && result.Data is not null)
                    {
                        return result.Data.ToString();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "L1 get failed for {Key}; treating as miss", key);
                }
            }

            if (UseL2)
            {
                try
                {
                    var result = await _context.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().L2Cache().Get,
                        Data = new GetL2CacheModel { Key = key }
                    });

                    if (result.Success && result.Data is not null)
                    {
                        var value = result.Data.ToString()!;
                        if (UseL1)
                        {
                            // The back-fill uses the Version profile's L1 tier and never expires,
                            // matching how tokens are first stored.
                            var tier = CacheProfiles.Get(CacheProfile.Version)?.L1;
                            if (tier is not null)
                            {
                                await TrySetL1Async(key, value, tier, true);
                            }
                        }

                        return value;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "L2 get failed for {Key}; treating as miss", key);
                }
            }

            return null;
        }

        /// <summary>
        /// versionNeverExpires is passed to both tiers, overriding any TTL in the profile.
        /// </summary>
        private async Task SetStringAsync(string key, string value, CacheProfile profile, bool versionNeverExpires = false)
        {
            if (CacheProfiles.Get(profile) is not { } definition)
            {
                return;
            }

            if (UseL1 && definition.L1 is not null)
            {
                await TrySetL1Async(key, value, definition.L1, versionNeverExpires);
            }

            if (UseL2 && definition.L2 is not null)
            {
                await TrySetL2Async(key, value, definition.L2, versionNeverExpires);
            }
        }

        /// <summary>
        /// Expiry rule: neverExpires wins, then a configured TTL becomes absolute expiry, otherwise
        /// the entry never expires. For example, a 5-minute Ttl without neverExpires gives
        /// Absolute(5 min).
        /// </summary>
        private async Task TrySetL1Async(string key, object value, CacheTierSettings tier, bool neverExpires = false)
        {
            try
            {
                var expiration = neverExpires
                    ? L1CacheExpiration.Never
                    : tier.Ttl is not null
                        ? L1CacheExpiration.Absolute(tier.Ttl.Value)
                        : L1CacheExpiration.Never;

                await _context.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().L1Cache().Set,
                    Data = new SetL1CacheModel
                    {
                        Key = key,
                        Entry = value,
                        Expiration = expiration,
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "L1 set failed for {Key}; continuing", key);
            }
        }

        private async Task TrySetL2Async(string key, object value, CacheTierSettings tier, bool neverExpires = false)
        {
            try
            {
                // L2 applies a TTL only when the entry isn't forced permanent and the tier doesn't
                // rely on version invalidation. A tier with version invalidation and a 10-minute
                // Ttl still stores with Never, because rotating the version makes the entry
                // unreachable.
                var expiration = !neverExpires && !tier.UsesVersionInvalidation && tier.Ttl is not null
                    ? L2CacheExpiration.Absolute(tier.Ttl.Value)
                    : L2CacheExpiration.Never;

                // Strings such as version tokens are stored as they are. Other values are
                // serialized, which matches the DeserializeTyped calls on the read side.
                var raw = value is string s ? s : CachePayloadSerializer.SerializeTyped<object>(value);
                await _context.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().L2Cache().Set,
                    Data = new SetL2CacheModel
                    {
                        Key = key,
                        Value = raw,
                        Expiration = expiration,
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "L2 set failed for {Key}; continuing", key);
            }
        }

        /// <summary>
        /// A no-op without L1. L2 entries are not purged here and rely on version rotation and
        /// their own expiry.
        /// </summary>
        private async Task PurgeL1PrefixAsync(string prefix)
        {
            if (!UseL1)
            {
                return;
            }

            try
            {
                await _context.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().L1Cache().Remove,
                    Data = new RemoveL1CacheModel { Key = prefix, IsPrefix = true }
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "L1 prefix purge failed for {Prefix}; continuing", prefix);
            }
        }

        /// <summary>
        /// Deep-copies the records by serializing and deserializing them, so neither side can
        /// mutate the other's dictionaries. A null result becomes an empty list. Meta is assigned
        /// directly without going through the serializer.
        /// </summary>
        private static CachedQueryPayload ClonePayload(CachedQueryPayload source)
        {
            var cloned = CachePayloadSerializer.Deserialize(
                CachePayloadSerializer.Serialize(source.Records), true);

            return new CachedQueryPayload
            {
                Records = cloned ?? new List<Dictionary<string, object>>(),
                Meta = source.Meta,
            };
        }
    }
}
