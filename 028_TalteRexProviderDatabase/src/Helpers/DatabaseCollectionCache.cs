/*
 * Caches database collection query results and metadata objects across an in-process L1 tier and a
 * serialized L2 tier, both reached through component actions. Each collection, and the metadata
 * schema as a whole, has a version token that goes into cache keys. Minting a new token moves
 * later lookups onto new keys and purges matching L1 entries. Query keys also carry a permission
 * digest built from the caller's roles, organization and system scope. Concurrent misses on the
 * same key share one load through static Lazy task maps. Per-collection settings are read from
 * information rows into an instance map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.L1Cache;
using TalteRex.Abstractions.Providers.L2Cache;
using TalteRex.Abstractions.Providers.LayeredCache;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using CacheProfilesApi = TalteRex.Abstractions.Providers.LayeredCache.CacheProfiles;

namespace TalteRex.Provider.Database.Helpers;

/// <summary>
/// Reads and writes against either tier are wrapped so that a failing tier is logged as a warning
/// and treated as a miss or as a skipped write.
/// </summary>
internal sealed class DatabaseCollectionCache
{
    private readonly IComponentContext _context;
    private readonly ILogger _logger;

    internal DatabaseCollectionCache(IComponentContext context, ILogger logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Settings for one collection taken from an information row: the parsed cache profile, the
    /// resolved binding, the raw cache text the profile was parsed from, and the raw exclusion,
    /// access and component strings.
    /// </summary>
    private sealed record CollectionCacheMeta(
        CacheProfile Profile,
        string Binding,
        string CacheMarker,
        string ExcludeAttributesInGet,
        string UserAccess,
        string Component);

    /// <summary>
    /// Static, so every instance shares these maps. Concurrent callers asking for the same key get
    /// the same Lazy, and so await one task instead of starting parallel loads or mints. Entries
    /// are removed once awaited, so a call made after completion starts fresh.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<string>>> VersionMintInFlight = new();
    private static readonly ConcurrentDictionary<string, Lazy<Task<CachedQueryPayload>>> QueryInFlight = new();
    private static readonly ConcurrentDictionary<string, Lazy<Task<object?>>> MetaInFlight = new();
    /// <summary>
    /// Per-instance and case-insensitive, so "Orders" and "orders" share one entry. It is filled
    /// only by RefreshCollectionMeta and emptied by ClearCollectionMeta.
    /// </summary>
    private readonly ConcurrentDictionary<string, CollectionCacheMeta> _collectionMeta = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Process-wide copy of version tokens keyed by version key. A token found here may be returned
    /// without asking either tier. It is overwritten whenever a token is read from a tier or minted
    /// here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> LocalVersionTokens = new(StringComparer.Ordinal);

    /// <summary>
    /// Checked on each access, so a tier becoming available or unavailable takes effect on the next
    /// call.
    /// </summary>
    internal bool HasAnyTier =>
        _context.IsProviderAvailable(TalteRexProviderType.L1_Cache) ||
        _context.IsProviderAvailable(TalteRexProviderType.L2_Cache);

    internal bool UseL1 => _context.IsProviderAvailable(TalteRexProviderType.L1_Cache);
    internal bool UseL2 => _context.IsProviderAvailable(TalteRexProviderType.L2_Cache);

    internal void ClearCollectionMeta() => _collectionMeta.Clear();

    /// <summary>
    /// Returns the cached profile when the collection is known. Otherwise it loads the information
    /// rows once, refreshes the map and looks again. A collection still absent after the refresh
    /// gets CacheProfile.Disabled, which makes the query methods skip caching.
    /// </summary>
    internal async Task<CacheProfile> ResolveCollectionProfileAsync(
        string collection,
        Func<Task<List<Dictionary<string, object>>>> loadCollectionInformationRows)
    {
        if (_collectionMeta.TryGetValue(collection, out CollectionCacheMeta? cachedMeta))
        {
            return cachedMeta.Profile;
        }

        var informationRows = await loadCollectionInformationRows();
        RefreshCollectionMeta(informationRows);
        return _collectionMeta.TryGetValue(collection, out CollectionCacheMeta? refreshed)
            ? refreshed.Profile
            : CacheProfile.Disabled;
    }

    /// <summary>
    /// Rows without a Collection value, or with a blank name, are skipped. Existing entries absent
    /// from the rows are kept. A later row with the same name, ignoring case, replaces an earlier
    /// one. Missing columns become null strings, and the binding is resolved from the collection
    /// name plus the raw Binding value.
    /// </summary>
    internal void RefreshCollectionMeta(IEnumerable<Dictionary<string, object>> rows)
    {
        foreach (var row in rows)
        {
            if (!row.TryGetValue("Collection", out var collectionObj))
            {
                continue;
            }

            var name = collectionObj?.ToString();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var cacheRaw = row.GetValueOrDefault("Cache")?.ToString();
            var bindingRaw = row.GetValueOrDefault("Binding")?.ToString();
            var excludeAttributes = row.GetValueOrDefault("ExcludeAttributesInGet")?.ToString();
            var userAccess = row.GetValueOrDefault("UserAccess")?.ToString();
            var component = row.GetValueOrDefault("Component")?.ToString();
            var profile = CacheProfilesApi.Parse(cacheRaw);
            var binding = DatabaseSchemaNames.Resolve(name, bindingRaw);
            _collectionMeta[name] = new CollectionCacheMeta(
                profile,
                binding,
                cacheRaw,
                excludeAttributes,
                userAccess,
                component);
        }
    }

    internal async Task<string?> GetExcludeAttributesAsync(
        string collection,
        Func<Task<List<Dictionary<string, object>>>> loadCollectionInformationRows)
    {
        // For this one collection name the method returns null at once, without consulting or
        // loading the information rows.
        if (collection == "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION")
        {
            return null;
        }

        // A miss reloads the rows and returns null if the collection is still absent. A known
        // collection with no exclusion value also yields null.
        if (!_collectionMeta.ContainsKey(collection))
        {
            RefreshCollectionMeta(await loadCollectionInformationRows());
        }

        return _collectionMeta.TryGetValue(collection, out CollectionCacheMeta? cached) ? cached.ExcludeAttributesInGet : null;
    }

    /// <summary>
    /// Same load-on-miss pattern as the exclusion lookup. Null means either an unknown collection
    /// or an empty Component column.
    /// </summary>
    internal async Task<string?> GetComponentAsync(
        string collection,
        Func<Task<List<Dictionary<string, object>>>> loadCollectionInformationRows)
    {
        if (!_collectionMeta.ContainsKey(collection))
        {
            RefreshCollectionMeta(await loadCollectionInformationRows());
        }

        return _collectionMeta.TryGetValue(collection, out CollectionCacheMeta? cached) ? cached.Component : null;
    }

    /// <summary>
    /// Same load-on-miss pattern. Null means either an unknown collection or an empty UserAccess
    /// column.
    /// </summary>
    internal async Task<string?> GetUserAccessAsync(
        string collection,
        Func<Task<List<Dictionary<string, object>>>> loadCollectionInformationRows)
    {
        if (!_collectionMeta.ContainsKey(collection))
        {
            RefreshCollectionMeta(await loadCollectionInformationRows());
        }

        return _collectionMeta.TryGetValue(collection, out CollectionCacheMeta? cached) ? cached.UserAccess : null;
    }

    /// <summary>
    /// Hashes the caller's sorted role set, organization and system scope, so cached query results
    /// are shared only between callers whose three values match. Example: roles Editor and Admin,
    /// no organization and a non-system scope give "r:&lt;hash of Admin,Editor&gt;|o:-|s:0", which
    /// is then hashed again.
    /// </summary>
    internal static string BuildPermDigest(HttpContext? http)
    {
        var parts = new List<string>
        {
            $"r:{ResolveRoleDigest(http)}",
            $"o:{ResolveOrganization(http)?.ToString("N") ?? "-"}",
            $"s:{(DataAccessScope.Current?.IsSystem == true ? "1" : "0")}"
        };
        return CollectionCacheKeys.Hash(string.Join('|', parts));
    }

    /// <summary>
    /// Precedence is a non-empty organization from the current data access scope, then a non-empty
    /// Guid stored in the request items, then the Organization claim if it parses as a non-empty
    /// Guid. A claim such as "abc", or the empty Guid, yields null.
    /// </summary>
    internal static Guid? ResolveOrganization(HttpContext? http)
    {
        var scopedOrg = DataAccessScope.Current?.OrganizationId;
        if (scopedOrg.HasValue && scopedOrg.Value != Guid.Empty)
        {
            return scopedOrg.Value;
        }

        if (http is not null &&
            http.Items.TryGetValue("OBROVIK_VERIFIED_ORGANIZATION", out object? verifiedOrganizationObject) &&
            verifiedOrganizationObject is Guid verifiedOrganizationId &&
            verifiedOrganizationId != Guid.Empty)
        {
            return verifiedOrganizationId;
        }

        var claimed = http?.User?.FindFirst("Organization")?.Value;
        return Guid.TryParse(claimed, out Guid organizationId) && organizationId != Guid.Empty
            ? organizationId
            : null;
    }

    /// <summary>
    /// Bundles the query kind, search parameters, select settings and excluded attributes into one
    /// anonymous object. The key builder combines it with the binding, collection, version and
    /// permission digest.
    /// </summary>
    internal static object BuildQueryFingerprint(
        string kind,
        List<DatabaseQuerySearchItem>? parameters,
        SelectSettings? selectSettings,
        string? excludeAttributes) =>
        new { kind, parameters, selectSettings, excludeAttributes };

    /// <summary>
    /// Resolution order is the process-local token (only when L2 is unavailable), then a token
    /// stored in L2 or L1 (copied into the local map), then a newly minted token. Concurrent callers that all miss share one mint
    /// through VersionMintInFlight, so they return the same token rather than each writing its own.
    /// </summary>
    internal async Task<string> ReadOrMintCollectionVersionAsync(string collection)
    {
        var versionKey = CollectionCacheKeys.CollectionVersionKey(collection);
        if (!UseL2 && LocalVersionTokens.TryGetValue(versionKey, out var localToken) && !string.IsNullOrWhiteSpace(localToken))
        {
            return localToken;
        }

        var existing = await TryGetStringAsync(versionKey);
        if (!string.IsNullOrWhiteSpace(existing))
        {
            LocalVersionTokens[versionKey] = existing;
            return existing;
        }

        var inFlight = VersionMintInFlight.GetOrAdd(
            versionKey,
            _ => new Lazy<Task<string>>(
                () => MintVersionAsync(versionKey, CollectionCacheKeys.NewVersionToken()),
                LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            return await inFlight.Value;
        }
        finally
        {
            // Removing the entry once the task has completed keeps the map from growing and lets a
            // later miss start a new mint.
            VersionMintInFlight.TryRemove(versionKey, out _);
        }
    }

    /// <summary>
    /// Forces a new collection token even if one exists, so keys built afterwards carry the new
    /// version. It then drops every L1 query entry under the binding and collection prefix. The
    /// token is written before the purge, so a read between the two steps already builds keys with
    /// the new version.
    /// </summary>
    internal async Task MintCollectionVersionAsync(string binding, string collection)
    {
        var versionKey = CollectionCacheKeys.CollectionVersionKey(collection);
        var token = CollectionCacheKeys.NewVersionToken();
        await MintVersionAsync(versionKey, token);
        await PurgeL1PrefixAsync(CollectionCacheKeys.CollectionQueryPrefix(binding, collection));
    }

    /// <summary>
    /// Same read-or-mint sequence as for collections, but for the single version token shared by
    /// all metadata keys.
    /// </summary>
    internal async Task<string> ReadOrMintSchemaVersionAsync()
    {
        var versionKey = CollectionCacheKeys.MetaSchemaVersionKey();
        if (!UseL2 && LocalVersionTokens.TryGetValue(versionKey, out var localToken) && !string.IsNullOrWhiteSpace(localToken))
        {
            return localToken;
        }

        var existing = await TryGetStringAsync(versionKey);
        if (!string.IsNullOrWhiteSpace(existing))
        {
            LocalVersionTokens[versionKey] = existing;
            return existing;
        }

        var inFlight = VersionMintInFlight.GetOrAdd(
            versionKey,
            _ => new Lazy<Task<string>>(
                () => MintVersionAsync(versionKey, CollectionCacheKeys.NewVersionToken()),
                LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            return await inFlight.Value;
        }
        finally
        {
            VersionMintInFlight.TryRemove(versionKey, out _);
        }
    }

    /// <summary>
    /// Mints a new schema token and empties this instance's collection settings, so they reload
    /// from rows on next use. It then purges every L1 key starting with "meta:".
    /// </summary>
    internal async Task MintSchemaVersionAsync()
    {
        var versionKey = CollectionCacheKeys.MetaSchemaVersionKey();
        await MintVersionAsync(versionKey, CollectionCacheKeys.NewVersionToken());
        ClearCollectionMeta();
        await PurgeL1PrefixAsync("meta:");
    }

    /// <summary>
    /// Returns null without touching any tier when the profile is Disabled or no tier is available.
    /// Otherwise it looks up the key built from the current collection version, so entries stored
    /// under an older version are not found.
    /// </summary>
    internal async Task<CachedQueryPayload?> TryGetQueryAsync(
        string binding,
        string collection,
        CacheProfile profile,
        object queryFingerprint,
        string? permDigest)
    {
        if (profile == CacheProfile.Disabled || !HasAnyTier)
        {
            return null;
        }

        var version = await ReadOrMintCollectionVersionAsync(collection);
        var key = CollectionCacheKeys.CollectionQueryKey(binding, collection, version, queryFingerprint, permDigest);
        return await TryGetPayloadAsync(key, profile);
    }

    /// <summary>
    /// Stores under the key for the current version. If no version exists yet, reading it mints one
    /// first.
    /// </summary>
    internal async Task StoreQueryAsync(
        string binding,
        string collection,
        CacheProfile profile,
        object queryFingerprint,
        string? permDigest,
        CachedQueryPayload payload)
    {
        if (profile == CacheProfile.Disabled || !HasAnyTier)
        {
            return;
        }

        var version = await ReadOrMintCollectionVersionAsync(collection);
        var key = CollectionCacheKeys.CollectionQueryKey(binding, collection, version, queryFingerprint, permDigest);
        await StorePayloadAsync(key, profile, payload);
    }

    /// <summary>
    /// With caching off, the factory runs directly and its result is not stored. On a miss, callers
    /// sharing the same key await one factory run. A non-null result is stored in the configured
    /// tiers; null is returned but not cached, so the next call runs the factory again.
    /// </summary>
    internal async Task<CachedQueryPayload?> GetOrCreateQueryAsync(
        string binding,
        string collection,
        CacheProfile profile,
        object queryFingerprint,
        string? permDigest,
        Func<Task<CachedQueryPayload?>> factory)
    {
        if (profile == CacheProfile.Disabled || !HasAnyTier)
        {
            return await factory();
        }

        var cached = await TryGetQueryAsync(binding, collection, profile, queryFingerprint, permDigest);
        if (cached is not null)
        {
            return cached;
        }

        // The version is read again rather than reused from the lookup. It normally matches the
        // local token, but a mint in between yields a key under the new version.
        var version = await ReadOrMintCollectionVersionAsync(collection);
        var key = CollectionCacheKeys.CollectionQueryKey(binding, collection, version, queryFingerprint, permDigest);
        // The lambda captures this call's factory and profile. Concurrent callers with the same
        // key receive the first caller's result, even if their own factory differs.
        var inFlight = QueryInFlight.GetOrAdd(
            key,
            _ => new Lazy<Task<CachedQueryPayload?>>(
                async () =>
                {
                    var loaded = await factory();
                    if (loaded is not null)
                    {
                        await StorePayloadAsync(key, profile, loaded);
                    }

                    return loaded;
                },
                LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            return await inFlight.Value;
        }
        finally
        {
            QueryInFlight.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Metadata keys include the schema version, so minting a new schema version makes earlier
    /// metadata entries unreachable. Entries always use MetaProfile. The in-flight map holds
    /// object, so the shared result is cast back to T with as.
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
        var cached = await TryGetTypedAsync<T>(key, CacheProfiles.MetaProfile);
        if (cached is not null)
        {
            return cached;
        }

        var inFlight = MetaInFlight.GetOrAdd(
            key,
            _ => new Lazy<Task<object?>>(
                async () =>
                {
                    var loaded = await factory();
                    if (loaded is not null)
                    {
                        await StoreTypedAsync(key, CacheProfiles.MetaProfile, loaded);
                    }

                    return loaded;
                },
                LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            return await inFlight.Value as T;
        }
        finally
        {
            MetaInFlight.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Updates the local token first, then writes it to both tiers with no expiry under the Meta
    /// profile, so version keys outlive the query entries they guard. Returns the token so that
    /// shared in-flight callers all get the same value.
    /// </summary>
    private async Task<string> MintVersionAsync(string versionKey, string token)
    {
        LocalVersionTokens[versionKey] = token;
        await SetStringAsync(versionKey, token, CacheProfile.Meta, true);
        return token;
    }

    /// <summary>
    /// Returns null if the profile has no definition. An L1 hit must already be a
    /// CachedQueryPayload and is cloned before returning. On an L1 miss or failure, L2 is tried:
    /// its string is deserialized, and a clone is written back to L1 when the profile defines an L1
    /// tier.
    /// </summary>
    private async Task<CachedQueryPayload?> TryGetPayloadAsync(string key, CacheProfile profile)
    {
        var definition = CacheProfiles.Get(profile);
        if (definition is null)
        {
            return null;
        }

        if (UseL1)
        {
            try
            {
                var l1 = Actions.Get().Provider().L1Cache();
                var getRequest = new TalteRexComponentActionRequest
                {
                    Action = l1.Get,
                    Data = new GetL1CacheModel { Key = key }
                };
                var result = await _context.Actions.RunAction(getRequest);
                if (result.Success && result.Data is CachedQueryPayload payload)
                {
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
                var l2 = Actions.Get().Provider().L2Cache();
                var getRequest = new TalteRexComponentActionRequest
                {
                    Action = l2.Get,
                    Data = new GetL2CacheModel { Key = key }
                };
                var result = await _context.Actions.RunAction(getRequest);
                if (result.Success && result.Data is not null)
                {
                    // The null-forgiving operator rests on the Data null check just above.
                    var payload = CachePayloadSerializer.DeserializeTyped<CachedQueryPayload>(result.Data.ToString()!, true);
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

    /// <summary>
    /// One clone is written to L1 and serialized for L2, so later changes the caller makes to its
    /// payload records do not reach the stored clone.
    /// </summary>
    private async Task StorePayloadAsync(string key, CacheProfile profile, CachedQueryPayload payload)
    {
        var definition = CacheProfiles.Get(profile);
        if (definition is null)
        {
            return;
        }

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
    /// Works like TryGetPayloadAsync, but for any reference type and without cloning. An L1 value
    /// of another type falls through to L2, and an L2 hit is written back to L1 as the deserialized
    /// object.
    /// </summary>
    private async Task<T?> TryGetTypedAsync<T>(string key, CacheProfile profile)
        where T : class
    {
        var definition = CacheProfiles.Get(profile);
        if (definition is null)
        {
            return null;
        }

        if (UseL1)
        {
            try
            {
                var l1 = Actions.Get().Provider().L1Cache();
                var getRequest = new TalteRexComponentActionRequest
                {
                    Action = l1.Get,
                    Data = new GetL1CacheModel { Key = key }
                };
                var result = await _context.Actions.RunAction(getRequest);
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
                var l2 = Actions.Get().Provider().L2Cache();
                var getRequest = new TalteRexComponentActionRequest
                {
                    Action = l2.Get,
                    Data = new GetL2CacheModel { Key = key }
                };
                var result = await _context.Actions.RunAction(getRequest);
                if (result.Success && result.Data is not null)
                {
                    var typed = CachePayloadSerializer.DeserializeTyped<T>(result.Data.ToString()!, true);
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
    /// Writes the same object to both tiers without cloning. L2 receives it serialized.
    /// </summary>
    private async Task StoreTypedAsync<T>(string key, CacheProfile profile, T value)
        where T : class
    {
        var definition = CacheProfiles.Get(profile);
        if (definition is null)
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
    /// Reads a raw string and is used for version tokens. An L2 hit is copied into L1 with no
    /// expiry using the Meta profile's L1 tier. L1 is read only while L2 is unavailable, so a token
    /// minted elsewhere through L2 is seen here.
    /// </summary>
    private async Task<string?> TryGetStringAsync(string key)
    {
        if (UseL1 && !UseL2)
        {
            try
            {
                var l1 = Actions.Get().Provider().L1Cache();
                var getRequest = new TalteRexComponentActionRequest
                {
                    Action = l1.Get,
                    Data = new GetL1CacheModel { Key = key }
                };
                var result = await _context.Actions.RunAction(getRequest);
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
                var l2 = Actions.Get().Provider().L2Cache();
                var getRequest = new TalteRexComponentActionRequest
                {
                    Action = l2.Get,
                    Data = new GetL2CacheModel { Key = key }
                };
                var result = await _context.Actions.RunAction(getRequest);
                if (result.Success && result.Data is not null)
                {
                    var value = result.Data.ToString()!;
                    if (UseL1)
                    {
                        var definition = CacheProfiles.Get(CacheProfile.Meta);
                        if (definition?.L1 is not null)
                        {
                            await TrySetL1Async(key, value, definition.L1, true);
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
    /// Writes a string to each tier the profile defines. The versionNeverExpires flag overrides
    /// both tiers' TTL.
    /// </summary>
    private async Task SetStringAsync(
        string key,
        string value,
        CacheProfile profile,
        bool versionNeverExpires = false)
    {
        var definition = CacheProfiles.Get(profile);
        if (definition is null)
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
    /// Expiration choice: neverExpires wins, then the tier TTL, else no expiry. Example: a 5-minute
    /// TTL without the flag gives Absolute(5 minutes), and the same tier with the flag gives Never.
    /// Failures are logged and swallowed, so a failed write does not reach the caller.
    /// </summary>
    private async Task TrySetL1Async(
        string key,
        object value,
        CacheTierSettings tier,
        bool neverExpires = false)
    {
        try
        {
            var expiration = neverExpires
                ? L1CacheExpiration.Never
                : tier.Ttl.HasValue
                    ? L1CacheExpiration.Absolute(tier.Ttl.Value)
                    : L1CacheExpiration.Never;

            var l1 = Actions.Get().Provider().L1Cache();
            var setRequest = new TalteRexComponentActionRequest
            {
                Action = l1.Set,
                Data = new SetL1CacheModel
                {
                    Key = key,
                    Entry = value,
                    Expiration = expiration
                }
            };
            await _context.Actions.RunAction(setRequest);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "L1 set failed for {Key}; continuing", key);
        }
    }

    private async Task TrySetL2Async(
        string key,
        object value,
        CacheTierSettings tier,
        bool neverExpires = false)
    {
        try
        {
            // L2 entries never expire when forced, when the tier relies on version invalidation,
            // or when it has no TTL. Only a TTL tier without version invalidation gets an absolute
            // expiry.
            var expiration = neverExpires || tier.UsesVersionInvalidation || !tier.Ttl.HasValue
                ? L2CacheExpiration.Never
                : L2CacheExpiration.Absolute(tier.Ttl.Value);

            var l2 = Actions.Get().Provider().L2Cache();
            // Strings are stored as they are, so version tokens come back as plain text through
            // TryGetStringAsync. Other values go through the typed serializer that the typed
            // readers deserialize from.
            string serialized = value is string s
                ? s
                : CachePayloadSerializer.SerializeTyped(value);
            var setRequest = new TalteRexComponentActionRequest
            {
                Action = l2.Set,
                Data = new SetL2CacheModel
                {
                    Key = key,
                    Value = serialized,
                    Expiration = expiration
                }
            };
            await _context.Actions.RunAction(setRequest);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "L2 set failed for {Key}; continuing", key);
        }
    }

    /// <summary>
    /// Removes every L1 entry whose key starts with the prefix. L2 entries are not removed here.
    /// </summary>
    private async Task PurgeL1PrefixAsync(string prefix)
    {
        if (!UseL1)
        {
            return;
        }

        try
        {
            var l1 = Actions.Get().Provider().L1Cache();
            var removeRequest = new TalteRexComponentActionRequest
            {
                Action = l1.Remove,
                Data = new RemoveL1CacheModel
                {
                    Key = prefix,
                    IsPrefix = true
                }
            };
            await _context.Actions.RunAction(removeRequest);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "L1 prefix purge failed for {Prefix}; continuing", prefix);
        }
    }

    /// <summary>
    /// Round-trips the records through the serializer to produce a separate records object, falling
    /// back to an empty collection when deserialization yields null. Meta is carried over as the
    /// same reference.
    /// </summary>
    private static CachedQueryPayload ClonePayload(CachedQueryPayload source)
    {
        var records = CachePayloadSerializer.Deserialize(CachePayloadSerializer.Serialize(source.Records), true);
        return new CachedQueryPayload
        {
            Records = records ?? [],
            Meta = source.Meta
        };
    }

    /// <summary>
    /// Roles are sorted ordinally before joining, so claim order does not change the digest. No
    /// user and no role claims both give "none"; otherwise the joined list is hashed.
    /// </summary>
    private static string ResolveRoleDigest(HttpContext? http)
    {
        if (http?.User is null)
        {
            return "none";
        }

        var roles = string.Join(
            ',',
            http.User.FindAll(System.Security.Claims.ClaimTypes.Role)
                .Select(c => c.Value)
                .OrderBy(v => v, StringComparer.Ordinal));
        return string.IsNullOrEmpty(roles) ? "none" : CollectionCacheKeys.Hash(roles);
    }
}
