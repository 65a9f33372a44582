/*
 * Reads, writes and deletes component secrets in a vault over HTTP, and only for managed
 * workspaces. Three platform keys read fixed paths and return the whole unwrapped JSON object
 * without caching; the password path also gains a "ttl" taken from the lease. All other keys are
 * fields of one map per component, stored at a sanitized path and loaded once into a cache. Writes
 * and deletes read the stored map again, change it, store it back and then refresh the cache.
 * Every request first validates the shared session, and a 401 or 403 on a read or write
 * invalidates it and resends once.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Secrets;

namespace TalteRex.Plugin.Secrets.Sanctum
{
    /// <summary>
    /// Secrets provider backed by a Sanctum vault session.
    ///
    /// Platform keys map to:
    ///   OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING   → secrets/data/database/connection
    ///   OBROVIK_INSTANCE_PLATFORM_PASSWORD            → database/static-creds/instance
    ///   OBROVIK_PLUGIN_L2_CACHE_HMS_CONNECTION_STRING → secrets/data/hms
    ///
    /// All other keys use the standard per-component map
    ///   secrets/data/components/{componentCode}
    /// </summary>
    public class SanctumSecretsPlugin : TalteRexPluginBase, ISecretsProviderPlugin
    {
        /// <summary>
        /// Component maps live at this prefix plus the sanitized component code, e.g. code
        /// "billing" → secrets/data/components/billing.
        /// </summary>
        private const string SecretsPathPrefix = "secrets/data/components";
        /// <summary>
        /// Keys are matched case-insensitively in TryGetPlatformSecretPath; these three never reach
        /// the component map, and SetSecret refuses them.
        /// </summary>
        private const string KeyPlatformConnection = "OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING";
        private const string KeyPlatformPassword = "OBROVIK_INSTANCE_PLATFORM_PASSWORD";
        private const string KeyHmsConnection = "OBROVIK_PLUGIN_L2_CACHE_HMS_CONNECTION_STRING";
        private const string PathDatabaseConnection = "secrets/data/database/connection";
        private const string PathStaticCreds = "database/static-creds/instance";
        private const string PathHms = "secrets/data/hms";

        /// <summary>
        /// Supplies the managed-environment flag and the HTTP client, and is also passed to the
        /// session.
        /// </summary>
        private readonly IComponentContext _componentContext;
        /// <summary>
        /// One session for all calls; GetVaultAsync and WriteMapAsync invalidate and renew it after
        /// a 401 or 403.
        /// </summary>
        private readonly SanctumSession _sanctum;
        /// <summary>
        /// Guards _cache and _hydrated; it is only held around in-memory work, never across an
        /// await.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Component code → (secret key → value), both case-insensitive, so "App"/"app" and
        /// "Key"/"KEY" resolve to the same entry; a map may be empty when the vault path was
        /// missing.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _cache =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Components whose map has been loaded or written. EnsureHydratedAsync skips the read
        /// based on membership here, not on the map being non-empty, so a component whose path
        /// returned 404 stays cached as empty until it is written or deleted.
        /// </summary>
        private readonly HashSet<string> _hydrated = new(StringComparer.OrdinalIgnoreCase);

        public SanctumSecretsPlugin(IComponentContext componentContext)
        {
            // A null context throws here, so every later member can use _componentContext without
            // checks.
            _componentContext = componentContext ?? throw new InvalidOperationException(
                "ComponentContext must be provided via factory in SanctumSecretsPlugin");
            // Built once from the same context and kept for the plugin's lifetime.
            _sanctum = new SanctumSession(_componentContext);
        }

        /// <summary>
        /// Fixed codes this plugin reports for itself and for its provider kind.
        /// </summary>
        public override string GetCode() => "OBROVIK_PLUGIN_SECRETS_SANCTUM";
        public override string GetProvider() => "OBROVIK_PROVIDER_SECRETS";

        public override void Load()
        {
            // Loading only records a loaded status; no vault call happens until the first secret
            // request.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
        {
            // Installing does no vault work and reports success for every phase.
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            // Uninstalling leaves stored secrets and the cache as they are and reports success.
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }

        // -----------------------------------------------------------------------
        // ISecretsProviderPlugin
        // -----------------------------------------------------------------------

        public async Task<APIResult> GetSecret(string componentCode, string key)
        {
            // Steps run in this order: the managed check, then platform keys, which need no
            // component code, then the component map. Any exception, such as a failed read or bad
            // JSON, is returned as a generic error carrying its message.
            try
            {
                var guard = EnsureManaged();
                if (!guard.Success)
                {
                    Console.WriteLine($"[SanctumSecrets] GetSecret rejected — not managed (key={key}).");
                    return guard;
                }

                Console.WriteLine($"[SanctumSecrets] GetSecret start key={key} componentCode={componentCode ?? "(null)"}");

                // Platform keys bypass the cache and read the vault on every call; componentCode
                // is ignored for them.
                if (TryGetPlatformSecretPath(key, out string vaultPath, out bool includeLeaseTtl))
                {
                    Console.WriteLine($"[SanctumSecrets] Platform key mapped → vaultPath={vaultPath} includeLeaseTtl={includeLeaseTtl}");
                    string? json = await ReadVaultSecretJsonAsync(vaultPath, includeLeaseTtl).ConfigureAwait(false);
                    // Null covers both a 404 and an empty body; a payload of "{}" is not
                    // whitespace, so it is returned as a success.
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        Console.WriteLine(
                            $"[SanctumSecrets] GetSecret NOT FOUND key={key} vaultPath={vaultPath} " +
                            $"(namespace={_sanctum.Namespace ?? "(none)"}, address={_sanctum.Address}). " +
                            $"Vault returned 404 or empty body — check {PathDatabaseConnection} in this namespace.");
                        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Secret not found.");
                    }

                    Console.WriteLine($"[SanctumSecrets] GetSecret OK key={key} payloadChars={json.Length} keys={DescribeJsonKeys(json)}");
                    // The value is the JSON text of the whole unwrapped object, e.g.
                    // {"username":"u","password":"p","ttl":3600}, not a single field.
                    return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(json);
                }

                // Trimmed only after the platform check, so a null or blank code is rejected only
                // for component keys.
                componentCode = Normalize(componentCode);
                if (string.IsNullOrWhiteSpace(componentCode))
                {
                    Console.WriteLine($"[SanctumSecrets] GetSecret missing componentCode for key={key}");
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                        "ComponentCode is required for component secrets.");
                }

                Console.WriteLine($"[SanctumSecrets] Component key → vaultPath={SecretsPathPrefix}/{SanitizePathSegment(componentCode)} key={key}");
                // Loads the component's map on first use; later calls are served from the cache
                // with no vault request.
                var hydrateResult = await EnsureHydratedAsync(componentCode).ConfigureAwait(false);
                if (!hydrateResult.Success)
                {
                    Console.WriteLine(
                        $"[SanctumSecrets] GetSecret hydrate failed component={componentCode} " +
                        $"ErrorCode={hydrateResult.ErrorCode} Additional={hydrateResult.AdditionalErrorInformation}");
                    return hydrateResult;
                }

                lock (_lock)
                {
                    // A key whose value is an empty string is reported as not found, the same as a
                    // missing key.
                    if (_cache.TryGetValue(componentCode, out var map)
                        && map.TryGetValue(key, out var value)
                        && !string.IsNullOrEmpty(value))
                    {
                        Console.WriteLine($"[SanctumSecrets] GetSecret OK component={componentCode} key={key} chars={value.Length}");
                        return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(value);
                    }
                }

                // Logs the key names held for the component, never their values.
                Console.WriteLine(
                    $"[SanctumSecrets] GetSecret NOT FOUND component={componentCode} key={key} " +
                    $"(namespace={_sanctum.Namespace ?? "(none)"}, mapKeys={DescribeCachedKeys(componentCode)}).");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Secret not found.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SanctumSecrets] GetSecret EXCEPTION key={key}: {ex.Message}");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> GetSecretsByCode(string componentCode)
        {
            try
            {
                var guard = EnsureManaged();
                if (!guard.Success) return guard;

                // A blank code is not rejected here; it becomes "" and reads the "_unknown" path.
                componentCode = Normalize(componentCode);
                var hydrateResult = await EnsureHydratedAsync(componentCode).ConfigureAwait(false);
                if (!hydrateResult.Success) return hydrateResult;

                lock (_lock)
                {
                    // The copy keeps callers from changing the cache, but it uses the default
                    // case-sensitive comparer rather than the cache's.
                    if (_cache.TryGetValue(componentCode, out var map))
                    {
                        return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(
                            new Dictionary<string, string>(map));
                    }
                }

                // Not reached in practice: a hydrated component always keeps a cached map.
                return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(
                    new Dictionary<string, string>());
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> SetSecret(string componentCode, string key, string value)
        {
            try
            {
                var guard = EnsureManaged();
                if (!guard.Success) return guard;

                componentCode = Normalize(componentCode);

                // Checked after Normalize. Platform keys are refused next because they map to
                // fixed paths that this method never writes.
                if (string.IsNullOrWhiteSpace(key))
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                        "Secret key cannot be empty.");
                }

                if (TryGetPlatformSecretPath(key, out _, out _))
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                        "Platform Sanctum secrets cannot be written through SetSecret.");
                }

                Console.WriteLine(
                    $"[SanctumSecrets] SetSecret start component={componentCode} key={key} " +
                    $"chars={(value ?? "").Length} vaultPath={SecretsPathPrefix}/{SanitizePathSegment(componentCode)}");

                // The map is read fresh from the vault rather than from the cache, so the write
                // keeps fields stored since hydration; a null value is stored as "".
                var current = await ReadMapAsync(componentCode).ConfigureAwait(false);
                current[key] = value ?? "";

                // The whole map is written back and replaces the stored version; the cache changes
                // only after success, so a failed write leaves it untouched.
                var writeResult = await WriteMapAsync(componentCode, current).ConfigureAwait(false);
                if (!writeResult.Success)
                {
                    Console.WriteLine(
                        $"[SanctumSecrets] SetSecret WRITE FAILED component={componentCode} key={key} " +
                        $"ErrorCode={writeResult.ErrorCode} Additional={writeResult.AdditionalErrorInformation}");
                    return writeResult;
                }

                lock (_lock)
                {
                    // The cache gets its own copy of the written map and is marked hydrated, so
                    // the next GetSecret needs no read.
                    _cache[componentCode] = new Dictionary<string, string>(current, StringComparer.OrdinalIgnoreCase);
                    _hydrated.Add(componentCode);
                }

                Console.WriteLine($"[SanctumSecrets] SetSecret OK component={componentCode} key={key} mapSize={current.Count}");
                return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SanctumSecrets] SetSecret EXCEPTION component={componentCode} key={key}: {ex.Message}");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> DeleteSecret(string componentCode, string key)
        {
            try
            {
                var guard = EnsureManaged();
                if (!guard.Success) return guard;

                componentCode = Normalize(componentCode);

                // Like SetSecret, this works from a fresh vault read, not from the cache.
                var current = await ReadMapAsync(componentCode).ConfigureAwait(false);
                // If the key is absent from the vault, nothing is written. The key is still
                // dropped from any cached map so the cache matches, and the delete counts as a
                // success.
                if (!current.Remove(key))
                {
                    lock (_lock)
                    {
                        if (_cache.TryGetValue(componentCode, out var cached))
                            cached.Remove(key);
                    }

                    return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
                }

                APIResult writeResult;
                // Removing the last key deletes the path instead of writing an empty map, e.g. map
                // {a} minus a goes to SoftDeleteMapAsync.
                if (current.Count == 0)
                {
                    writeResult = await SoftDeleteMapAsync(componentCode).ConfigureAwait(false);
                }
                else
                {
                    writeResult = await WriteMapAsync(componentCode, current).ConfigureAwait(false);
                }

                if (!writeResult.Success) return writeResult;

                lock (_lock)
                {
                    // After a path delete the component stays hydrated with an empty map, so a
                    // read that started earlier cannot store the old map over it.
                    _cache[componentCode] = new Dictionary<string, string>(current, StringComparer.OrdinalIgnoreCase);
                    _hydrated.Add(componentCode);
                }

                return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        private APIResult EnsureManaged()
        {
            // Every public secrets operation calls this first and returns its error unchanged.
            if (!_componentContext.Environment.IsManaged)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    "Sanctum secrets plugin requires a managed workspace (OBROVIK_MANAGED=true).");
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        private async Task<APIResult> EnsureHydratedAsync(string componentCode)
        {
            // Fast path under the lock; the vault read below runs outside it, since a lock cannot
            // span an await.
            lock (_lock)
            {
                if (_hydrated.Contains(componentCode))
                    return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
            }

            // A 404 yields an empty map, which is still cached and marked hydrated. A read failure
            // throws to the caller's catch and leaves the component unhydrated, so the next call
            // tries again.
            var data = await ReadMapAsync(componentCode).ConfigureAwait(false);
            lock (_lock)
            {
                // Stores the freshly read map only if no write or delete hydrated the component
                // meanwhile; otherwise the newer cache state is kept.
                if (_hydrated.Add(componentCode))
                    _cache[componentCode] = data;
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        private static bool TryGetPlatformSecretPath(string key, out string vaultPath, out bool includeLeaseTtl)
        {
            // Outputs are reset first, so a false return always leaves an empty path and no lease
            // flag.
            vaultPath = "";
            includeLeaseTtl = false;

            if (string.Equals(key, KeyPlatformConnection, StringComparison.OrdinalIgnoreCase))
            {
                vaultPath = PathDatabaseConnection;
                return true;
            }

            // Only the password path asks for the lease lifetime to be added to its payload.
            if (string.Equals(key, KeyPlatformPassword, StringComparison.OrdinalIgnoreCase))
            {
                vaultPath = PathStaticCreds;
                includeLeaseTtl = true;
                return true;
            }

            if (string.Equals(key, KeyHmsConnection, StringComparison.OrdinalIgnoreCase))
            {
                vaultPath = PathHms;
                return true;
            }

            return false;
        }

        private async Task<string?> ReadVaultSecretJsonAsync(string vaultPath, bool includeLeaseTtl)
        {
            // Checks run in this order: a 404 or an empty body means not found, any other
            // non-success status throws, and only a successful body is parsed.
            var response = await GetVaultAsync(vaultPath).ConfigureAwait(false);

            var contentLen = response.Content?.Length ?? 0;
            Console.WriteLine(
                $"[SanctumSecrets] Read status={response.StatusCode} success={response.IsSuccessStatusCode} " +
                $"contentLen={contentLen} vaultPath={vaultPath}");

            if (response.StatusCode == 404)
            {
                Console.WriteLine(
                    $"[SanctumSecrets] Read 404 — path missing in namespace '{_sanctum.Namespace}'.");
                return null;
            }

            // Checked before the status, so an error response with no body is reported as not
            // found rather than thrown.
            if (string.IsNullOrWhiteSpace(response.Content))
            {
                Console.WriteLine($"[SanctumSecrets] Read empty body status={response.StatusCode} — treating as not found.");
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                var bodyPreview = TruncateForLog(response.Content, 300);
                Console.WriteLine($"[SanctumSecrets] Read FAILED body={bodyPreview}");
                throw new InvalidOperationException($"Sanctum secret read failed: {response.StatusCode}");
            }

            // Malformed JSON throws from Parse and reaches GetSecret's catch.
            using var doc = JsonDocument.Parse(response.Content);
            var root = doc.RootElement;
            var unwrapped = UnwrapKvData(root);

            Console.WriteLine(
                $"[SanctumSecrets] Parse rootKind={root.ValueKind} unwrappedKind={unwrapped.ValueKind} " +
                $"unwrappedKeys={DescribeElementKeys(unwrapped)}");

            // Formatting starts again from the root because the lease duration sits beside the
            // data, not inside it.
            var payload = FormatSecretPayload(root, includeLeaseTtl);
            // An empty object is only logged; it is still returned to the caller.
            if (string.IsNullOrWhiteSpace(payload) || payload == "{}")
            {
                Console.WriteLine(
                    "[SanctumSecrets] Unwrapped payload is empty object — connection block may exist but have no fields, " +
                    "or response shape is not KV v2 data.data.");
                Console.WriteLine($"[SanctumSecrets] Raw body snippet={TruncateForLog(response.Content, 400)}");
            }

            return payload;
        }

        private async Task<TalteRex.Abstractions.Core.HttpClientResponse> GetVaultAsync(string vaultPath)
        {
            // The session is validated before the URL and headers are built from it.
            await _sanctum.EnsureValidAsync().ConfigureAwait(false);

            string url = _sanctum.BuildUrl(vaultPath);
            Console.WriteLine($"[SanctumSecrets] GET {url} (X-Vault-Namespace={_sanctum.Namespace ?? "(none)"})");
            var response = await _componentContext.Http.GetAsync(url, headers: _sanctum.VaultHeaders())
                .ConfigureAwait(false);

            // Reinitialize once on auth rejection.
            if (response.StatusCode == 401 || response.StatusCode == 403)
            {
                Console.WriteLine(
                    $"[SanctumSecrets] GET {response.StatusCode} — invalidating session and re-minting once.");
                _sanctum.Invalidate();
                await _sanctum.EnsureValidAsync().ConfigureAwait(false);
                // The URL and headers are rebuilt from the renewed session; whatever the retry
                // returns, even another 401, goes back to the caller unchanged.
                url = _sanctum.BuildUrl(vaultPath);
                Console.WriteLine($"[SanctumSecrets] GET retry {url} (X-Vault-Namespace={_sanctum.Namespace ?? "(none)"})");
                response = await _componentContext.Http.GetAsync(url, headers: _sanctum.VaultHeaders())
                    .ConfigureAwait(false);
            }

            return response;
        }

        private async Task<Dictionary<string, string>> ReadMapAsync(string componentCode)
        {
            var response = await GetVaultAsync($"{SecretsPathPrefix}/{SanitizePathSegment(componentCode)}")
                .ConfigureAwait(false);

            // A missing path means an empty map, not an error; other failures throw.
            if (response.StatusCode == 404)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Sanctum secret read failed: {response.StatusCode}");
            }

            // An empty body is parsed as an empty object, which gives an empty map.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Content) ? "{}" : response.Content);
            var data = UnwrapKvData(doc.RootElement);

            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Data that is not an object yields an empty map.
            if (data.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in data.EnumerateObject())
                {
                    // Strings keep their text and other values use JsonElement.ToString, e.g. 5 →
                    // "5", true → "True", null → "", {"a":1} → its raw JSON.
                    result[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString() ?? ""
                        : prop.Value.ToString();
                }
            }

            return result;
        }

        private async Task<APIResult> WriteMapAsync(string componentCode, Dictionary<string, string> map)
        {
            await _sanctum.EnsureValidAsync().ConfigureAwait(false);

            string vaultPath = $"{SecretsPathPrefix}/{SanitizePathSegment(componentCode)}";
            string url = _sanctum.BuildUrl(vaultPath);
            // The body shape is {"data": map}, so the whole map replaces the stored one.
            var body = new Dictionary<string, object?>
            {
                ["data"] = map,
            };

            var json = JsonSerializer.Serialize(body);
            using var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
            Console.WriteLine($"[SanctumSecrets] WriteMap POST {url} (X-Vault-Namespace={_sanctum.Namespace ?? "(none)"}) keys={map.Count}");
            var response = await _componentContext.Http.PostAsync(url, content, headers: _sanctum.VaultHeaders())
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode && (response.StatusCode == 401 || response.StatusCode == 403))
            {
                Console.WriteLine(
                    $"[SanctumSecrets] WriteMap {response.StatusCode} — invalidating session and re-minting once.");
                _sanctum.Invalidate();
                await _sanctum.EnsureValidAsync().ConfigureAwait(false);
                // Same single retry as GetVaultAsync. A new content object carries the same JSON
                // with the renewed session's headers, and the URL built earlier is reused.
                using var retryContent = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                response = await _componentContext.Http.PostAsync(url, retryContent, headers: _sanctum.VaultHeaders())
                    .ConfigureAwait(false);
            }

            Console.WriteLine(
                $"[SanctumSecrets] WriteMap status={response.StatusCode} success={response.IsSuccessStatusCode} " +
                $"contentLen={response.Content?.Length ?? 0}");
            // The returned error carries only the status; the body goes to the log, truncated.
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"[SanctumSecrets] WriteMap FAILED body={TruncateForLog(response.Content, 300)}");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    $"Sanctum secret write failed: {response.StatusCode}");
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        private async Task<APIResult> SoftDeleteMapAsync(string componentCode)
        {
            await _sanctum.EnsureValidAsync().ConfigureAwait(false);

            // The variable holds the full request URL built by the session.
            string vaultPath = _sanctum.BuildUrl($"{SecretsPathPrefix}/{SanitizePathSegment(componentCode)}");
            var response = await _componentContext.Http.DeleteAsync(vaultPath, headers: _sanctum.VaultHeaders())
                .ConfigureAwait(false);

            // A 404 means nothing is left to delete and counts as success. Unlike reads and
            // writes, a 401 or 403 here is not retried and comes back as an error.
            if (!response.IsSuccessStatusCode && response.StatusCode != 404)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    $"Sanctum secret delete failed: {response.StatusCode}");
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        private static string FormatSecretPayload(JsonElement root, bool includeLeaseTtl)
        {
            var data = UnwrapKvData(root);

            // Without the lease flag, or when the data is not an object, the unwrapped data is
            // returned as raw JSON text unchanged.
            if (!includeLeaseTtl || data.ValueKind != JsonValueKind.Object)
            {
                return data.GetRawText();
            }

            // An existing ttl, in either casing, is kept as it is and nothing is added.
            bool hasTtl = data.TryGetProperty("ttl", out _) || data.TryGetProperty("Ttl", out _);
            var leaseTtl = ReadInt(root, "lease_duration")
                ?? ReadInt(data, "ttl", "Ttl");

            // Example: root {"lease_duration":3600,"data":{"username":"u","password":"p"}} unwraps
            // to the data object, which has no ttl, so the rewrite below yields
            // {"username":"u","password":"p","ttl":3600}. With no lease_duration, the data is
            // returned unchanged.
            if (hasTtl || leaseTtl == null)
            {
                return data.GetRawText();
            }

            // Properties are copied in their original order, and ttl is appended last as a number.
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                foreach (var prop in data.EnumerateObject())
                {
                    prop.WriteTo(writer);
                }
                writer.WriteNumber("ttl", leaseTtl.Value);
                writer.WriteEndObject();
            }

            // The writer's using block has ended, so it is disposed and flushed before the buffer
            // is read.
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        private static int? ReadInt(JsonElement element, params string[] names)
        {
            // Names are tried in order, and the first usable value wins.
            foreach (var name in names)
            {
                if (!element.TryGetProperty(name, out var value))
                    continue;

                // A numeric string such as "3600" parses through the fallback below. A value
                // outside int range, e.g. 5000000000, fails both checks, and the next name is
                // tried.
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
                    return number;

                if (int.TryParse(value.ToString(), out number))
                    return number;
            }

            return null;
        }

        /// <summary>
        /// KV v2 read envelope is { data: { data: { ... }, metadata: ... } }; unwrap to inner data.
        /// </summary>
        private static JsonElement UnwrapKvData(JsonElement root)
        {
            // {"data":{"data":{...}}} returns the innermost object. {"data":{...}} whose inner
            // "data" is missing or not an object returns the outer one. Anything else returns the
            // root itself.
            if (root.TryGetProperty("data", out var outer) && outer.ValueKind == JsonValueKind.Object)
            {
                if (outer.TryGetProperty("data", out var inner) && inner.ValueKind == JsonValueKind.Object)
                {
                    return inner;
                }

                return outer;
            }

            return root;
        }

        /// <summary>
        /// Null becomes "" and surrounding whitespace is removed, so " app " and "app" share one
        /// cache entry and one path.
        /// </summary>
        private static string Normalize(string componentCode)
            => (componentCode ?? "").Trim();

        private string DescribeCachedKeys(string componentCode)
        {
            lock (_lock)
            {
                // Returns key names only, for log lines.
                if (!_cache.TryGetValue(componentCode, out var map) || map.Count == 0)
                    return "(empty)";
                return string.Join(",", map.Keys);
            }
        }

        private static string DescribeJsonKeys(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                return DescribeElementKeys(doc.RootElement);
            }
            catch
            {
                // Any parse failure just yields a marker, so this log helper never throws into the
                // request.
                return "(unparseable)";
            }
        }

        private static string DescribeElementKeys(JsonElement element)
        {
            // Values that are not objects show their kind, e.g. "(Array)".
            if (element.ValueKind != JsonValueKind.Object)
                return $"({element.ValueKind})";

            var names = new List<string>();
            foreach (var prop in element.EnumerateObject())
                names.Add(prop.Name);
            return names.Count == 0 ? "(none)" : string.Join(",", names);
        }

        private static string TruncateForLog(string? value, int max)
        {
            if (string.IsNullOrEmpty(value))
                return "(empty)";
            // Line breaks become spaces so the text stays on one log line; e.g. a 500-char body
            // with max 300 becomes its first 300 chars plus "…".
            var flat = value.Replace('\r', ' ').Replace('\n', ' ');
            return flat.Length <= max ? flat : flat[..max] + "…";
        }

        private static string SanitizePathSegment(string componentCode)
        {
            var sb = new System.Text.StringBuilder(componentCode.Length);
            foreach (var c in componentCode)
            {
                // Letters, digits, '-', '.' and '_' are kept and every other char becomes '_',
                // e.g. "my app/v2" → "my_app_v2". Codes that differ only in replaced chars, such
                // as "a/b" and "a b", therefore share one vault path.
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_');
            }

            var sanitized = sb.ToString();
            // Only an empty code can be blank here, as Normalize produces from null, and it maps
            // to "_unknown".
            return string.IsNullOrWhiteSpace(sanitized) ? "_unknown" : sanitized;
        }
    }
}
