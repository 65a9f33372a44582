/*
 * Reads, writes and deletes per-component key/value secret maps, each stored as one JSON document
 * under a fixed vault path prefix, and resolves four platform keys to fixed vault paths instead.
 * Every public secret call first passes the managed-workspace gate. Component reads load a
 * component's whole map into memory once and answer later lookups from it, while writes and
 * deletes read the stored map live, change it and send the whole map back before refreshing the
 * in-memory copy. Platform reads without a lease are cached per path for sixty seconds, and
 * lease-bearing paths are always read live and get a ttl field added. One lock object guards the
 * component cache, the hydrated set and the platform cache, and no network call is made while it
 * is held.
 */
using System.Text;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Secrets;

namespace TalteRex.Plugin.Secrets.Sanctum;

public class SanctumSecretsPlugin : TalteRexPluginBase, ISecretsProviderPlugin
{
    /// <summary>
    /// Component maps live at this prefix plus a sanitized component code, so code "my app" is
    /// stored at "secrets/data/components/my_app".
    /// </summary>
    private const string SecretsPathPrefix = "secrets/data/components";

    // Platform key mapping.
    private const string KeyPlatformConnection = "OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING";
    private const string KeyPlatformPassword = "OBROVIK_INSTANCE_PLATFORM_PASSWORD";
    private const string KeyPlatformRuntimePassword = "OBROVIK_INSTANCE_PLATFORM_RUNTIME_PASSWORD";
    private const string KeyHmsConnection = "OBROVIK_PLUGIN_L2_CACHE_HMS_CONNECTION_STRING";

    /// <summary>
    /// These four paths are the only destinations for platform keys. TryGetPlatformSecretPath marks
    /// the two static-creds paths as lease-bearing and leaves the connection and HMS paths
    /// cacheable.
    /// </summary>
    private const string PathDatabaseConnection = "secrets/data/database/connection";
    private const string PathStaticCreds = "database/static-creds/instance";
    private const string PathRuntimeStaticCreds = "database/static-creds/instance_runtime";
    private const string PathHms = "secrets/data/hms";

    private readonly IComponentContext _componentContext;
    private readonly SanctumSession _sanctum;
    /// <summary>
    /// Guards _cache, _hydrated and _platformCache. It is always released before any await, so
    /// reads and writes to the vault happen outside it.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Maps a component code to its key/value map. Maps built by ReadMapAsync, SetSecret and
    /// DeleteSecret compare keys case-insensitively, so "Token" and "token" are one entry.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Codes whose map has been loaded at least once, including codes with no stored secrets, which
    /// are kept as an empty map. EnsureHydratedAsync skips the network for these, and no call
    /// removes a code again.
    /// </summary>
    private readonly HashSet<string> _hydrated = new(StringComparer.OrdinalIgnoreCase);

    // Platform reads are windowed so that repeated reads of the same path are served locally.
    // DB/HMS secrets carry no lease, so nothing is lost by caching them; lease-bearing
    // entries (static creds) always go live.
    private static readonly TimeSpan PlatformCacheTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Keyed by vault path. Each entry holds the formatted payload and an absolute UTC expiry, and
    /// expired entries are removed only when a lookup finds them.
    /// </summary>
    private readonly Dictionary<string, (string Payload, DateTimeOffset ExpiresAt)> _platformCache = new(StringComparer.OrdinalIgnoreCase);

    // Session-only counters — how many Vault reads actually hit the network vs how many were
    // served from the cache.
    private long _platformLiveReads;
    /// <summary>
    /// Both counters change through Interlocked so that concurrent GetSecret calls don't lose
    /// counts. They are only read for log lines.
    /// </summary>
    private long _platformCacheHits;

    /// <summary>
    /// Fails at once without a context. The session is built from the same context and shared by
    /// every request this instance handles.
    /// </summary>
    public SanctumSecretsPlugin(IComponentContext componentContext)
    {
        _componentContext = componentContext
            ?? throw new InvalidOperationException("ComponentContext must be provided via factory in SanctumSecretsPlugin");
        _sanctum = new SanctumSession(_componentContext);
    }

    public override string GetCode() => "OBROVIK_PLUGIN_SECRETS_SANCTUM";

    public override string GetProvider() => "OBROVIK_PROVIDER_SECRETS";

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Does no work and always reports success, whatever the phase or user data.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?>? user = null)
    {
        return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
    }

    /// <summary>
    /// Does no work and always reports success, whatever the phase.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
    }

    /// <summary>
    /// Returns the raw JSON payload for a platform key, or the single string value for a component
    /// key. Platform keys are matched first and ignore componentCode entirely.
    /// </summary>
    public async Task<APIResult> GetSecret(string componentCode, string key)
    {
        try
        {
            var gate = EnsureManaged();
            if (!gate.Success) {
                Console.WriteLine($"[SanctumSecrets] GetSecret rejected — not managed (key={key}).");
                return gate;
            }

            Console.WriteLine($"[SanctumSecrets] GetSecret start key={key} componentCode={componentCode ?? "(null)"}");

            // Because this check comes before componentCode is validated, a null or blank
            // componentCode is accepted for the four platform keys.
            if (TryGetPlatformSecretPath(key, out var vaultPath, out var includeLeaseTtl))
            {
                Console.WriteLine($"[SanctumSecrets] Platform key mapped → vaultPath={vaultPath} includeLeaseTtl={includeLeaseTtl}");

                // Only the non-lease paths (database connection and HMS) use the sixty-second
                // cache. Static creds skip both the lookup and the store.
                var cacheable = IsPlatformPathCacheable(includeLeaseTtl);
                if (cacheable && TryGetCachedPlatformSecret(vaultPath, out var cachedPayload))
                {
                    var hits = Interlocked.Increment(ref _platformCacheHits);
                    Console.WriteLine($"[SanctumSecrets] GetSecret OK (cached) key={key} vaultPath={vaultPath} " +
                        $"payloadChars={cachedPayload.Length} — no network. " +
                        $"[platform totals: cacheHits={hits} liveReads={Interlocked.Read(ref _platformLiveReads)}]");
                    return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(cachedPayload);
                }

                var liveReads = Interlocked.Increment(ref _platformLiveReads);
                Console.WriteLine($"[SanctumSecrets] Platform cache MISS vaultPath={vaultPath} — reading live. " +
                    $"[platform totals: cacheHits={Interlocked.Read(ref _platformCacheHits)} liveReads={liveReads}]");

                var readResult = await ReadVaultSecretJsonAsync(vaultPath, includeLeaseTtl).ConfigureAwait(false);
                // A null result means 404 or an empty body. A non-success status that carries a
                // body throws instead and lands in the catch below.
                if (string.IsNullOrWhiteSpace(readResult))
                {
                    // Drops any leftover entry for this path so that a missing secret is never
                    // served from the cache later.
                    InvalidatePlatformSecret(vaultPath);
                    Console.WriteLine($"[SanctumSecrets] GetSecret NOT FOUND key={key} vaultPath={vaultPath} " +
                        $"(namespace={_sanctum.Namespace ?? "(none)"}, address={_sanctum.Address}). " +
                        "Vault returned 404 or empty body — check secrets/data/database/connection in this namespace.");
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Secret not found.");
                }

                // An empty JSON object "{}" is not whitespace, so it is still cached and returned
                // as success.
                if (cacheable)
                {
                    StorePlatformSecret(vaultPath, readResult);
                    Console.WriteLine($"[SanctumSecrets] Platform cache STORE vaultPath={vaultPath} " +
                        $"ttl={PlatformCacheTtl.TotalSeconds:0}s — reads for this path are served locally until then.");
                }
                else
                {
                    Console.WriteLine($"[SanctumSecrets] Platform cache BYPASS vaultPath={vaultPath} — lease-bearing secret, always read live by design.");
                }

                Console.WriteLine($"[SanctumSecrets] GetSecret OK key={key} payloadChars={readResult.Length} keys={DescribeJsonKeys(readResult)}");
                return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(readResult);
            }

            // Whitespace-only codes trim to empty and are rejected here, so component keys always
            // resolve to a real path segment.
            componentCode = Normalize(componentCode);
            if (string.IsNullOrWhiteSpace(componentCode)) {
                Console.WriteLine($"[SanctumSecrets] GetSecret missing componentCode for key={key}");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("ComponentCode is required for component secrets.");
            }

            Console.WriteLine($"[SanctumSecrets] Component key → vaultPath={SecretsPathPrefix}/{SanitizePathSegment(componentCode)} key={key}");

            // Loads the full map on the first request for this code only. Values changed outside
            // this instance are not seen while the code stays in _hydrated.
            var hydrateResult = await EnsureHydratedAsync(componentCode).ConfigureAwait(false);
            if (!hydrateResult.Success)
            {
                Console.WriteLine($"[SanctumSecrets] GetSecret hydrate failed component={componentCode} " +
                    $"ErrorCode={hydrateResult.ErrorCode} Additional={hydrateResult.AdditionalErrorInformation}");
                return hydrateResult;
            }

            lock (_lock)
            {
                // A key stored with an empty value counts as not found, even though SetSecret
                // stores "" when given a null value.
                if (_cache.TryGetValue(componentCode, out var map)
                    && map.TryGetValue(key, out var value)
                    && !string.IsNullOrEmpty(value))
                {
                    Console.WriteLine($"[SanctumSecrets] GetSecret OK component={componentCode} key={key} chars={value.Length}");
                    return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(value);
                }
            }

            Console.WriteLine($"[SanctumSecrets] GetSecret NOT FOUND component={componentCode} key={key} " +
                $"(namespace={_sanctum.Namespace ?? "(none)"}, mapKeys={DescribeCachedKeys(componentCode)}).");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Secret not found.");
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[SanctumSecrets] GetSecret EXCEPTION key={key}: {exception.Message}");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// Returns a copy of the component's map, so callers cannot change the cache. The copy is built
    /// without a comparer and therefore looks up keys case-sensitively. An empty code is not
    /// rejected and reads the "_unknown" path, and platform keys are never included.
    /// </summary>
    public async Task<APIResult> GetSecretsByCode(string componentCode)
    {
        try
        {
            var gate = EnsureManaged();
            if (!gate.Success) return gate;

            componentCode = Normalize(componentCode);
            var hydrateResult = await EnsureHydratedAsync(componentCode).ConfigureAwait(false);
            if (!hydrateResult.Success) return hydrateResult;

            lock (_lock)
            {
                if (_cache.TryGetValue(componentCode, out var map)) {
                    return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(new Dictionary<string, string>(map));
                }
            }

            // Reached only when no cache entry exists for the code after hydration, and answers
            // with an empty map instead of an error.
            return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(new Dictionary<string, string>());
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// Writes by read-modify-write of the whole component map. Platform keys are refused, a null
    /// value is stored as "", and an empty code writes to the "_unknown" path.
    /// </summary>
    public async Task<APIResult> SetSecret(string componentCode, string key, string value)
    {
        try
        {
            var gate = EnsureManaged();
            if (!gate.Success) return gate;

            componentCode = Normalize(componentCode);
            if (string.IsNullOrWhiteSpace(key)) {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Secret key cannot be empty.");
            }

            if (TryGetPlatformSecretPath(key, out _, out _)) {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    "Platform Sanctum secrets cannot be written through SetSecret.");
            }

            Console.WriteLine($"[SanctumSecrets] SetSecret start component={componentCode} key={key} " +
                $"chars={(value ?? "").Length} vaultPath={SecretsPathPrefix}/{SanitizePathSegment(componentCode)}");

            // Reads live rather than from the cache, so the write carries the stored map's other
            // keys. A 404 yields an empty map, so the first write creates the document.
            var current = await ReadMapAsync(componentCode).ConfigureAwait(false);
            current[key] = value ?? "";

            var writeResult = await WriteMapAsync(componentCode, current).ConfigureAwait(false);
            if (!writeResult.Success)
            {
                Console.WriteLine($"[SanctumSecrets] SetSecret WRITE FAILED component={componentCode} key={key} " +
                    $"ErrorCode={writeResult.ErrorCode} Additional={writeResult.AdditionalErrorInformation}");
                return writeResult;
            }

            lock (_lock)
            {
                // Stores a case-insensitive copy and marks the code hydrated, so the next
                // GetSecret answers from memory without rereading.
                _cache[componentCode] = new Dictionary<string, string>(current, StringComparer.OrdinalIgnoreCase);
                _hydrated.Add(componentCode);
            }

            Console.WriteLine($"[SanctumSecrets] SetSecret OK component={componentCode} key={key} mapSize={current.Count}");
            return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[SanctumSecrets] SetSecret EXCEPTION component={componentCode} key={key}: {exception.Message}");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// Removes one key. If the stored map lacks it, only the cached copy is touched and success is
    /// returned with no write. A null key makes Dictionary.Remove throw, which the catch returns as
    /// an error.
    /// </summary>
    public async Task<APIResult> DeleteSecret(string componentCode, string key)
    {
        try
        {
            var gate = EnsureManaged();
            if (!gate.Success) return gate;

            componentCode = Normalize(componentCode);
            var current = await ReadMapAsync(componentCode).ConfigureAwait(false);
            if (!current.Remove(key))
            {
                lock (_lock) {
                    if (_cache.TryGetValue(componentCode, out var cached)) {
                        cached.Remove(key);
                    }
                }

                return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
            }

            APIResult writeResult;
            // Example: with a stored map of {a, b}, deleting a writes back {b}. Deleting b
            // afterwards leaves a count of zero, so the whole path is deleted instead of writing
            // an empty map.
            if (current.Count == 0) {
                writeResult = await SoftDeleteMapAsync(componentCode).ConfigureAwait(false);
            } else {
                writeResult = await WriteMapAsync(componentCode, current).ConfigureAwait(false);
            }

            if (!writeResult.Success) return writeResult;

            lock (_lock)
            {
                // After a path delete the code stays hydrated with an empty map, so a read that
                // started earlier cannot store the old map over it.
                _cache[componentCode] = new Dictionary<string, string>(current, StringComparer.OrdinalIgnoreCase);
                _hydrated.Add(componentCode);
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// Shared gate for every public secret call. It returns an error result without touching the
    /// network when the environment is not managed.
    /// </summary>
    private APIResult EnsureManaged()
    {
        if (!_componentContext.Environment.IsManaged)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                "Sanctum secrets plugin requires a managed workspace (OBROVIK_MANAGED=true).");
        }

        return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Returns success whenever it returns at all, because read failures propagate as exceptions
    /// from ReadMapAsync. The read runs between two lock sections, so concurrent first calls for
    /// one code may each read, but only a read finishing before the code is hydrated sets the map.
    /// </summary>
    private async Task<APIResult> EnsureHydratedAsync(string componentCode)
    {
        lock (_lock) {
            if (_hydrated.Contains(componentCode)) {
                return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
            }
        }

        var map = await ReadMapAsync(componentCode).ConfigureAwait(false);
        lock (_lock)
        {
            if (_hydrated.Add(componentCode)) {
                _cache[componentCode] = map;
            }
        }

        return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Lease-bearing paths are never cached, so each static-creds read gets a fresh lease value.
    /// </summary>
    private static bool IsPlatformPathCacheable(bool includeLeaseTtl) => !includeLeaseTtl;

    /// <summary>
    /// A hit needs an unexpired entry with a non-blank payload. Any other outcome removes the entry
    /// and reports a miss with payload set to "".
    /// </summary>
    private bool TryGetCachedPlatformSecret(string vaultPath, out string payload)
    {
        lock (_lock)
        {
            if (_platformCache.TryGetValue(vaultPath, out var entry) &&
                entry.ExpiresAt > DateTimeOffset.UtcNow &&
                !string.IsNullOrWhiteSpace(entry.Payload))
            {
                payload = entry.Payload;
                return true;
            }

            _platformCache.Remove(vaultPath);
        }

        payload = "";
        return false;
    }

    /// <summary>
    /// Expiry is the store time plus sixty seconds. A payload stored at time t is served while the
    /// current time is before t + 60 s.
    /// </summary>
    private void StorePlatformSecret(string vaultPath, string payload)
    {
        lock (_lock) {
            _platformCache[vaultPath] = (payload, DateTimeOffset.UtcNow.Add(PlatformCacheTtl));
        }
    }

    private void InvalidatePlatformSecret(string vaultPath)
    {
        lock (_lock) {
            _platformCache.Remove(vaultPath);
        }
    }

    /// <summary>
    /// Keys are matched case-insensitively. The outputs are reset first, so a false result always
    /// leaves an empty path and false. Only the two static-creds keys set includeLeaseTtl.
    /// </summary>
    private static bool TryGetPlatformSecretPath(string key, out string vaultPath, out bool includeLeaseTtl)
    {
        vaultPath = "";
        includeLeaseTtl = false;

        if (string.Equals(key, KeyPlatformConnection, StringComparison.OrdinalIgnoreCase)) {
            vaultPath = PathDatabaseConnection;
            return true;
        }

        if (string.Equals(key, KeyPlatformPassword, StringComparison.OrdinalIgnoreCase)) {
            vaultPath = PathStaticCreds;
            includeLeaseTtl = true;
            return true;
        }

        if (string.Equals(key, KeyPlatformRuntimePassword, StringComparison.OrdinalIgnoreCase)) {
            vaultPath = PathRuntimeStaticCreds;
            includeLeaseTtl = true;
            return true;
        }

        if (string.Equals(key, KeyHmsConnection, StringComparison.OrdinalIgnoreCase)) {
            vaultPath = PathHms;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks 404 first, then a blank body, and then the status. A blank body is therefore treated
    /// as not found even on an error status, while an error status with a body throws.
    /// </summary>
    private async Task<string?> ReadVaultSecretJsonAsync(string vaultPath, bool includeLeaseTtl)
    {
        var getResult = await GetVaultAsync(vaultPath).ConfigureAwait(false);
        var bodyLen = getResult.Content?.Length ?? 0;
        Console.WriteLine($"[SanctumSecrets] Read status={getResult.StatusCode} success={getResult.IsSuccessStatusCode} " +
            $"contentLen={bodyLen} vaultPath={vaultPath}");

        if (getResult.StatusCode == 404) {
            Console.WriteLine($"[SanctumSecrets] Read 404 — path missing in namespace '{_sanctum.Namespace}'.");
            return null;
        }

        if (string.IsNullOrWhiteSpace(getResult.Content))
        {
            Console.WriteLine($"[SanctumSecrets] Read empty body status={getResult.StatusCode} — treating as not found.");
            return null;
        }

        if (!getResult.IsSuccessStatusCode)
        {
            var snippet = TruncateForLog(getResult.Content, 300);
            Console.WriteLine($"[SanctumSecrets] Read FAILED body={snippet}");
            throw new InvalidOperationException($"Sanctum secret read failed: {getResult.StatusCode}");
        }

        // The payload is turned into a string before the document is disposed at the end of the
        // method.
        using var doc = JsonDocument.Parse(getResult.Content);
        var root = doc.RootElement;
        // The unwrapped element is used only for the log line. FormatSecretPayload unwraps the
        // root again on its own.
        var unwrapped = UnwrapKvData(root);
        Console.WriteLine($"[SanctumSecrets] Parse rootKind={root.ValueKind} unwrappedKind={unwrapped.ValueKind} " +
            $"unwrappedKeys={DescribeElementKeys(unwrapped)}");

        var payload = FormatSecretPayload(root, includeLeaseTtl);
        // An empty object is logged but still returned, so callers treat "{}" as a found secret.
        if (string.IsNullOrWhiteSpace(payload) || payload == "{}")
        {
            Console.WriteLine("[SanctumSecrets] Unwrapped payload is empty object — connection block may exist but have no fields, or response shape is not KV v2 data.data.");
            Console.WriteLine($"[SanctumSecrets] Raw body snippet={TruncateForLog(getResult.Content, 400)}");
        }

        return payload;
    }

    /// <summary>
    /// Ensures the session, then sends a GET with the session headers. On 401 or 403 it invalidates
    /// the session, re-mints it and retries exactly once, returning the second response whatever it
    /// is. Other statuses are left to the caller.
    /// </summary>
    private async Task<HttpClientResponse> GetVaultAsync(string vaultPath)
    {
        await _sanctum.EnsureValidAsync().ConfigureAwait(false);
        var url = _sanctum.BuildUrl(vaultPath);
        Console.WriteLine($"[SanctumSecrets] GET {url} (X-Vault-Namespace={_sanctum.Namespace ?? "(none)"})");

        var response = await _componentContext.Http
            .GetAsync(url, false, _sanctum.VaultHeaders())
            .ConfigureAwait(false);

        if (response.StatusCode == 401 || response.StatusCode == 403) {
            Console.WriteLine($"[SanctumSecrets] GET {response.StatusCode} — invalidating session and re-minting once.");
            _sanctum.Invalidate();
            await _sanctum.EnsureValidAsync().ConfigureAwait(false);
            // The URL and headers are fetched again after re-minting, so the retry uses the
            // refreshed session.
            url = _sanctum.BuildUrl(vaultPath);
            Console.WriteLine($"[SanctumSecrets] GET retry {url} (X-Vault-Namespace={_sanctum.Namespace ?? "(none)"})");
            response = await _componentContext.Http
                .GetAsync(url, false, _sanctum.VaultHeaders())
                .ConfigureAwait(false);
        }

        return response;
    }

    /// <summary>
    /// Returns an empty case-insensitive map on 404 and throws on any other non-success status. A
    /// blank body parses as "{}", and a data element that is not an object also gives an empty map.
    /// </summary>
    private async Task<Dictionary<string, string>> ReadMapAsync(string componentCode)
    {
        var vaultPath = $"{SecretsPathPrefix}/{SanitizePathSegment(componentCode)}";
        var getResult = await GetVaultAsync(vaultPath).ConfigureAwait(false);

        if (getResult.StatusCode == 404) {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        if (!getResult.IsSuccessStatusCode) {
            throw new InvalidOperationException($"Sanctum secret read failed: {getResult.StatusCode}");
        }

        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(getResult.Content) ? "{}" : getResult.Content);
        var data = UnwrapKvData(doc.RootElement);

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (data.ValueKind == JsonValueKind.Object) {
            foreach (var property in data.EnumerateObject()) {
                // Non-string values keep their JSON text, so a number 5 becomes "5" and a nested
                // object becomes its raw JSON.
                result[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString() ?? ""
                    : property.Value.ToString();
            }
        }

        return result;
    }

    /// <summary>
    /// Sends the whole map as {"data": map}, replacing the stored document. Unlike ReadMapAsync, a
    /// failure comes back as an error result rather than an exception.
    /// </summary>
    private async Task<APIResult> WriteMapAsync(string componentCode, Dictionary<string, string> map)
    {
        await _sanctum.EnsureValidAsync().ConfigureAwait(false);
        var vaultPath = $"{SecretsPathPrefix}/{SanitizePathSegment(componentCode)}";
        var url = _sanctum.BuildUrl(vaultPath);

        var body = new Dictionary<string, object?> { ["data"] = map };
        var json = JsonSerializer.Serialize(body);
        using var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");

        Console.WriteLine($"[SanctumSecrets] WriteMap POST {url} (X-Vault-Namespace={_sanctum.Namespace ?? "(none)"}) keys={map.Count}");
        var response = await _componentContext.Http
            .PostAsync(url, content, false, _sanctum.VaultHeaders())
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode
            && (response.StatusCode == 401 || response.StatusCode == 403))
        {
            Console.WriteLine($"[SanctumSecrets] WriteMap {response.StatusCode} — invalidating session and re-minting once.");
            _sanctum.Invalidate();
            await _sanctum.EnsureValidAsync().ConfigureAwait(false);
            // A fresh content object is built from the same JSON for the retry instead of sending
            // the first one again.
            using var retryContent = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");
            response = await _componentContext.Http
                .PostAsync(url, retryContent, false, _sanctum.VaultHeaders())
                .ConfigureAwait(false);
        }

        Console.WriteLine($"[SanctumSecrets] WriteMap status={response.StatusCode} success={response.IsSuccessStatusCode} " +
            $"contentLen={response.Content?.Length ?? 0}");

        if (!response.IsSuccessStatusCode)
        {
            Console.WriteLine($"[SanctumSecrets] WriteMap FAILED body={TruncateForLog(response.Content, 300)}");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Sanctum secret write failed: {response.StatusCode}");
        }

        return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Issues a DELETE on the component's data path. A 404 counts as success, so deleting an
    /// already-absent map succeeds. There is no re-mint retry on this path.
    /// </summary>
    private async Task<APIResult> SoftDeleteMapAsync(string componentCode)
    {
        await _sanctum.EnsureValidAsync().ConfigureAwait(false);
        var deletePath = $"{SecretsPathPrefix}/{SanitizePathSegment(componentCode)}";
        var url = _sanctum.BuildUrl(deletePath);

        var response = await _componentContext.Http
            .DeleteAsync(url, false, _sanctum.VaultHeaders())
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode && response.StatusCode != 404) {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Sanctum secret delete failed: {response.StatusCode}");
        }

        return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Returns the unwrapped data as raw JSON. Only for lease-bearing paths whose data object has
    /// no ttl does it rebuild the object with a ttl taken from the response's lease_duration. For
    /// example, {"lease_duration":3600,"data":{"username":"u"}} becomes
    /// {"username":"u","ttl":3600}.
    /// </summary>
    private static string FormatSecretPayload(JsonElement root, bool includeLeaseTtl)
    {
        var data = UnwrapKvData(root);
        if (!includeLeaseTtl || data.ValueKind != JsonValueKind.Object) {
            return data.GetRawText();
        }

        var hasTtl = data.TryGetProperty("ttl", out _) || data.TryGetProperty("Ttl", out _);
        var leaseSeconds = ReadInt(root, "lease_duration")
            ?? ReadInt(data, "ttl", "Ttl");

        // Existing ttl fields are kept as they are. A missing or non-integer lease_duration also
        // leaves the data unchanged.
        if (hasTtl || leaseSeconds is null) {
            return data.GetRawText();
        }

        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before the stream is read. That is why
        // its using block closes before ToArray.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var property in data.EnumerateObject()) {
                property.WriteTo(writer);
            }

            writer.WriteNumber("ttl", leaseSeconds.Value);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Tries the names in order, and the first one whose value reads as an Int32 wins. A number
    /// such as 3600 or a string such as "3600" parses, while 3600.5 fails and moves on to the next
    /// name, or gives null.
    /// </summary>
    private static int? ReadInt(JsonElement element, params string[] names)
    {
        foreach (var name in names) {
            if (element.TryGetProperty(name, out var value)) {
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) {
                    return number;
                }

                if (int.TryParse(value.ToString(), out var parsed)) {
                    return parsed;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts the doubly nested data.data shape, a single data object, or a bare object, in that
    /// order. For example, {"data":{"data":{"k":"v"}}} and {"data":{"k":"v"}} both yield {"k":"v"}.
    /// </summary>
    private static JsonElement UnwrapKvData(JsonElement root)
    {
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object) {
            if (data.TryGetProperty("data", out var inner) && inner.ValueKind == JsonValueKind.Object) {
                return inner;
            }

            return data;
        }

        return root;
    }

    /// <summary>
    /// A null code becomes "" and surrounding whitespace is trimmed. Cache keys and path segments
    /// are both derived from this form.
    /// </summary>
    private static string Normalize(string? componentCode) => (componentCode ?? "").Trim();

    /// <summary>
    /// Used for logging only. It lists key names from the cached map, never their values.
    /// </summary>
    private string DescribeCachedKeys(string componentCode)
    {
        lock (_lock) {
            if (!_cache.TryGetValue(componentCode, out var map) || map.Count == 0) {
                return "(empty)";
            }

            return string.Join(",", map.Keys);
        }
    }

    /// <summary>
    /// Invalid JSON yields a marker string instead of throwing, because the result only goes into a
    /// log line.
    /// </summary>
    private static string DescribeJsonKeys(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return DescribeElementKeys(doc.RootElement);
        }
        catch {
            return "(unparseable)";
        }
    }

    private static string DescribeElementKeys(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) {
            return $"({element.ValueKind})";
        }

        var names = new List<string>();
        foreach (var property in element.EnumerateObject()) {
            names.Add(property.Name);
        }

        return names.Count == 0 ? "(none)" : string.Join(",", names);
    }

    /// <summary>
    /// Flattens line breaks so the body stays on one log line. With max 300, a 500-character body
    /// becomes its first 300 characters plus an ellipsis.
    /// </summary>
    private static string TruncateForLog(string? value, int max)
    {
        if (string.IsNullOrEmpty(value)) {
            return "(empty)";
        }

        var oneLine = value.Replace('\r', ' ').Replace('\n', ' ');
        return oneLine.Length <= max ? oneLine : oneLine[..max] + "…";
    }

    /// <summary>
    /// Keeps Unicode letters, digits and "-", "." and "_", and replaces everything else with "_".
    /// For example, "team/app x" becomes "team_app_x", so distinct codes can share one vault path.
    /// An empty result becomes "_unknown".
    /// </summary>
    private static string SanitizePathSegment(string componentCode)
    {
        var result = new StringBuilder(componentCode.Length);
        foreach (var ch in componentCode) {
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_') {
                result.Append(ch);
            }
            else {
                result.Append('_');
            }
        }

        var sanitized = result.ToString();
        return string.IsNullOrWhiteSpace(sanitized) ? "_unknown" : sanitized;
    }
}
