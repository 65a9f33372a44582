/*
 * Keeps a folder of four JSON files (a flat status map, per-component configs, per-component
 * secrets and a list of queued component versions) that setters fill and a later Commit writes
 * into the stores. Each public method takes one static lock, reads the whole file it needs,
 * changes the in-memory copy and rewrites the file, so the read-modify-write steps do not
 * interleave within a process. Readers return empty results while the folder does not exist, while
 * setters create the folder and any missing file first. Commit copies everything under the lock
 * and then writes versions, then config and status rows, then secrets one at a time. Removing the
 * folder is left to the caller through Delete. Component codes and keys match case-insensitively
 * throughout.
 */
using System.Text.Json;

using TalteRex.Core.Stores;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Initialization;

/// <summary>
/// Builds the Workspace.Core → WebApp handoff under …/framework/temporary/initialization.
/// Components set status/config/secret/version here; WebApp reads them at startup and
/// commits to ComponentConfigStore / ComponentSecretStore / InstalledComponents. Working files stay in place.
/// </summary>
internal static class InitializationTempStore
{
    private const string StatusFile = "status.json";
    private const string ConfigsFile = "configs.json";
    private const string SecretsFile = "secrets.json";
    private const string VersionsFile = "versions.json";
    /// <summary>
    /// Default key for GetStatus and SetStatus when no other key is given.
    /// </summary>
    private const string StatusKey = "OBROVIK_STATUS";

    /// <summary>
    /// Guards every public method. The private helpers take no lock and rely on their callers
    /// already holding it.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Case-insensitive property matching lets VersionEntry read its properties from any casing in
    /// versions.json. WhenWritingNull drops a null Channel from written entries.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static string GetDirectory() => TalteRexPaths.GetInitializationDirectory();

    /// <summary>
    /// The folder's existence is the only signal that a handoff is pending. Every reader checks it,
    /// and Delete clears it.
    /// </summary>
    public static bool IsActive() => Directory.Exists(GetDirectory());

    /// <summary>
    /// Seeds only files that are missing, so calling this again keeps existing content. The objects
    /// start as {} and the version list as [].
    /// </summary>
    public static void EnsureCreated()
    {
        lock (Sync)
        {
            var dir = GetDirectory();
            Directory.CreateDirectory(dir);
            EnsureFile(Path.Combine(dir, StatusFile), "{}");
            EnsureFile(Path.Combine(dir, ConfigsFile), "{}");
            EnsureFile(Path.Combine(dir, SecretsFile), "{}");
            EnsureFile(Path.Combine(dir, VersionsFile), "[]");
            Console.WriteLine($"[Initialization] Temp folder ready at {dir}");
        }
    }

    /// <summary>
    /// Returns "" both for a missing folder and for a missing or null key, so callers cannot tell
    /// the two apart. Values read back from the file are JsonElement instances, and ToString gives
    /// their text form.
    /// </summary>
    public static string GetStatus(string key = StatusKey)
    {
        lock (Sync)
        {
            if (!IsActive())
            {
                return "";
            }

            var map = ReadMap(StatusFile);
            return map.TryGetValue(key, out var v) && v != null ? v.ToString() ?? "" : "";
        }
    }

    /// <summary>
    /// Creates the folder on demand, then replaces the whole status file with the old map plus this
    /// key. The same key in another casing overwrites the earlier entry because the map ignores
    /// case.
    /// </summary>
    public static void SetStatus(string value, string key = StatusKey)
    {
        lock (Sync)
        {
            EnsureCreatedUnlocked();
            var map = ReadMap(StatusFile);
            map[key] = value;
            WriteMap(StatusFile, map);
            Console.WriteLine($"[Initialization] SetStatus {key}={value}");
        }
    }

    /// <summary>
    /// A null value is written as JSON null, and GetConfig later treats that null the same as a
    /// missing key.
    /// </summary>
    public static void SetConfig(string code, string key, object? value)
    {
        lock (Sync)
        {
            EnsureCreatedUnlocked();
            var configs = ReadNestedMap(ConfigsFile);
            if (!configs.TryGetValue(code, out var component))
            {
                component = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                configs[code] = component;
            }

            component[key] = value;
            WriteNestedMap(ConfigsFile, configs);
            Console.WriteLine($"[Initialization] SetConfig {code}.{key}");
        }
    }

    /// <summary>
    /// Returns "" rather than null when nothing is found, so callers see a string where no value
    /// exists and otherwise usually a JsonElement from the file.
    /// </summary>
    public static object GetConfig(string code, string key)
    {
        lock (Sync)
        {
            if (!IsActive())
            {
                return "";
            }

            var configs = ReadNestedMap(ConfigsFile);
            if (configs.TryGetValue(code, out var component) && component.TryGetValue(key, out var v) && v != null)
            {
                return v;
            }

            // OBROVIK_CORE falls back to the status file, because its status keys are committed as
            // OBROVIK_CORE config rows. A key present in both places resolves to the configs.json
            // value.
            if (string.Equals(code, "OBROVIK_CORE", StringComparison.OrdinalIgnoreCase))
            {
                var status = ReadMap(StatusFile);
                if (status.TryGetValue(key, out var sv) && sv != null)
                {
                    return sv;
                }
            }

            return "";
        }
    }

    /// <summary>
    /// Returns a new dictionary each time, with null values replaced by "". Changing it does not
    /// touch the file.
    /// </summary>
    public static Dictionary<string, object?> GetConfigByCode(string code)
    {
        lock (Sync)
        {
            if (!IsActive())
            {
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            }

            var configs = ReadNestedMap(ConfigsFile);
            if (!configs.TryGetValue(code, out var component))
            {
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            }

            return component
                .ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value ?? (object)"",
                    StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Merges into the existing file: named keys are overwritten, and other keys and other
    /// components stay as they were. One read and one write cover all components, unlike repeated
    /// SetConfig calls.
    /// </summary>
    public static void SetConfigs(Dictionary<string, Dictionary<string, object?>> byComponent)
    {
        lock (Sync)
        {
            EnsureCreatedUnlocked();
            var configs = ReadNestedMap(ConfigsFile);
            foreach (var (code, entries) in byComponent)
            {
                if (!configs.TryGetValue(code, out var component))
                {
                    component = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    configs[code] = component;
                }

                foreach (var (key, value) in entries)
                {
                    component[key] = value;
                }
            }

            WriteNestedMap(ConfigsFile, configs);
            Console.WriteLine($"[Initialization] SetConfigs for {byComponent.Count} component(s)");
        }
    }

    /// <summary>
    /// A null secret is stored as "", so GetSecret cannot tell an empty secret from a cleared one.
    /// </summary>
    public static void SetSecret(string code, string key, string? value)
    {
        lock (Sync)
        {
            EnsureCreatedUnlocked();
            var secrets = ReadSecretMap();
            if (!secrets.TryGetValue(code, out var component))
            {
                component = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                secrets[code] = component;
            }

            component[key] = value ?? "";
            WriteSecretMap(secrets);
            Console.WriteLine($"[Initialization] SetSecret {code}.{key}");
        }
    }

    public static string GetSecret(string code, string key)
    {
        lock (Sync)
        {
            if (!IsActive())
            {
                return "";
            }

            // Found keys return their stored text, and a null from a hand-edited file becomes "".
            var secrets = ReadSecretMap();
            if (secrets.TryGetValue(code, out var component) && component.TryGetValue(key, out var v))
            {
                return v ?? "";
            }

            return "";
        }
    }

    /// <summary>
    /// Never creates the folder. When the folder or file is absent, the read yields an empty map,
    /// nothing is removed and no write occurs.
    /// </summary>
    public static void DeleteSecret(string code, string key)
    {
        lock (Sync)
        {
            // The file is rewritten only when a key was actually removed.
            var secrets = ReadSecretMap();
            if (IsActive() && secrets.TryGetValue(code, out var component) && component.Remove(key))
            {
                WriteSecretMap(secrets);
                Console.WriteLine($"[Initialization] DeleteSecret {code}.{key}");
            }
        }
    }

    /// <summary>
    /// The secrets file is read only when the folder exists, because the condition stops at the
    /// first failing test.
    /// </summary>
    public static Dictionary<string, string> GetSecretsByCode(string code)
    {
        lock (Sync)
        {
            if (!IsActive() || !ReadSecretMap().TryGetValue(code, out var component))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            return component.ToDictionary(kv => kv.Key, kv => kv.Value ?? "", StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Gives one flat key/value view for callers that ignore component codes. See BuildFlatPayload
    /// for how clashing keys resolve.
    /// </summary>
    public static Dictionary<string, object?> GetFlatPayload()
    {
        lock (Sync)
        {
            if (!IsActive())
            {
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            }

            var snapshot = new Snapshot
            {
                Status = ReadMap(StatusFile),
                Configs = ReadNestedMap(ConfigsFile),
                Secrets = ReadSecretMap(),
                Versions = ReadVersions(),
            };
            return BuildFlatPayload(snapshot);
        }
    }

    /// <summary>
    /// Same merge rules as SetConfigs, with nulls stored as "" as in SetSecret.
    /// </summary>
    public static void SetSecrets(Dictionary<string, Dictionary<string, string?>> byComponent)
    {
        lock (Sync)
        {
            EnsureCreatedUnlocked();
            var secrets = ReadSecretMap();
            foreach (var (code, entries) in byComponent)
            {
                if (!secrets.TryGetValue(code, out var component))
                {
                    component = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                    secrets[code] = component;
                }

                foreach (var (key, value) in entries)
                {
                    component[key] = value ?? "";
                }
            }

            WriteSecretMap(secrets);
            Console.WriteLine($"[Initialization] SetSecrets for {byComponent.Count} component(s)");
        }
    }

    /// <summary>
    /// Keeps at most one entry per component. The code is trimmed and upper-cased, and an existing
    /// entry is replaced and moved to the end. For example, (" core ", "", " ") is stored as CORE
    /// with version "unknown" and type "PLUGIN". Channel is stored untrimmed.
    /// </summary>
    public static void QueueVersion(string code, string version, string type, string? channel = null)
    {
        lock (Sync)
        {
            EnsureCreatedUnlocked();
            var versions = ReadVersions();
            code = code.Trim().ToUpperInvariant();
            version = string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim();
            type = string.IsNullOrWhiteSpace(type) ? "PLUGIN" : type.Trim();

            // The new entry's code is already upper-case, so this removes any earlier entry for
            // the same code in any casing.
            versions.RemoveAll(v => string.Equals(v.Code, code, StringComparison.OrdinalIgnoreCase));
            versions.Add(new VersionEntry { Code = code, Version = version, Type = type, Channel = channel });
            WriteVersions(versions);
            Console.WriteLine($"[Initialization] QueueVersion {code}@{version} ({type})");
        }
    }

    /// <summary>Call from WebApp StartupService — writes temp into databases, then caller should Delete().</summary>
    public static async Task Commit(IServiceProvider services)
    {
        // The files are copied under the lock, and the lock is released before any await, since C#
        // does not allow await inside a lock block. Later Set calls do not change this commit.
        Snapshot snapshot;
        lock (Sync)
        {
            if (!IsActive())
            {
                Console.WriteLine("[Initialization] Commit skipped — no temp folder.");
                return;
            }

            snapshot = new Snapshot
            {
                Status = ReadMap(StatusFile),
                Configs = ReadNestedMap(ConfigsFile),
                Secrets = ReadSecretMap(),
                Versions = ReadVersions(),
            };
        }

        Console.WriteLine($"[Initialization] Commit starting (versions={snapshot.Versions.Count}, configs={snapshot.Configs.Count}, secrets={snapshot.Secrets.Count})");

        ComponentConfigStore? configStore = null;
        ComponentSecretStore? secretStore = null;

        // GetService returns null for an unregistered store. That null skips the matching phase
        // below, with a log line in place of an error.
        try
        {
            configStore = services.GetService<ComponentConfigStore>();
            secretStore = services.GetService<ComponentSecretStore>();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Initialization] Could not resolve stores: {ex.Message}");
        }

        // Version failures are logged and swallowed, so configs and secrets are still committed
        // after a failed version write.
        try
        {
            // Each entry becomes a five-part tuple whose last element is always null here.
            var installedRows = snapshot.Versions
                .Select(v => (v.Code, v.Version, v.Type, v.Channel, (string?)null))
                .ToList();
            Console.WriteLine($"[Initialization] Committing {installedRows.Count} version(s) in one InsertMultiple");
            // Receives the full snapshot list. An empty versions.json passes an empty list.
            InstalledComponentsStore.ReplaceAll(services, installedRows);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Initialization] Failed version commit: {ex}");
        }

        // Only a failure in this phase reaches the caller. When it throws, the secret phase below
        // never runs.
        if (configStore != null)
        {
            var configRows = new List<(string ComponentCode, string Key, object? Value)>();

            foreach (var (code, entries) in snapshot.Configs)
            {
                foreach (var (key, value) in entries)
                {
                    // Null config values are sent as "", unlike the file, which keeps them as
                    // null.
                    configRows.Add((code, key, value ?? ""));
                }
            }

            // Status values are committed as config rows under the OBROVIK_CORE component. GetConfig
            // reads them back the same way for that code.
            foreach (var (key, value) in snapshot.Status)
            {
                // Rows are added after the configs.json rows, so a key present in both places goes
                // into the same batch twice under OBROVIK_CORE.
                configRows.Add(("OBROVIK_CORE", key, value ?? ""));
            }

            try
            {
                Console.WriteLine($"[Initialization] Committing {configRows.Count} config/status row(s) in one InsertMultiple");
                await configStore.InsertManyNow(configRows).ConfigureAwait(false);
                Console.WriteLine($"[Initialization] Config/status InsertMultiple done ({configRows.Count} row(s))");
            }
            catch (Exception ex)
            {
                // The failure reaches the caller, which then keeps the temp folder for another try.
                Console.WriteLine($"[Initialization] Failed config commit: {ex}");
                throw;
            }
        }
        else
        {
            Console.WriteLine("[Initialization] ComponentConfigStore unavailable — configs/status not committed.");
        }

        // Each secret is written separately. A false result or an exception skips only that key,
        // and the count covers successful writes only, so a partly failed run still finishes.
        if (secretStore != null)
        {
            var secretCount = 0;
            foreach (var (code, entries) in snapshot.Secrets)
            {
                foreach (var (key, value) in entries)
                {
                    try
                    {
                        Console.WriteLine($"[Initialization] Committing secret {code}.{key}");
                        var ok = await secretStore.PersistNow(code, key, value).ConfigureAwait(false);
                        if (!ok)
                        {
                            Console.WriteLine($"[Initialization] Secret commit returned false for {code}.{key}");
                            continue;
                        }

                        secretCount++;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Initialization] Failed secret commit for {code}.{key}: {ex}");
                    }
                }
            }

            Console.WriteLine($"[Initialization] Secret PersistNow done ({secretCount} row(s))");
        }
        else
        {
            Console.WriteLine("[Initialization] ComponentSecretStore unavailable — secrets not committed.");
        }

        // Deletion is the caller's job, so a caller that skips Delete leaves IsActive true and the
        // same data is committed again on the next call.
        Console.WriteLine($"[Initialization] Commit finished — caller should Delete() temp at {GetDirectory()}");
    }

    /// <summary>
    /// Config entries go in first and secrets after, so a secret overwrites any config with the
    /// same key. For example, configs A.Url=x plus secrets B.Url=y gives Url=y. Between components,
    /// whichever is enumerated last wins. Status and versions are not included.
    /// </summary>
    private static Dictionary<string, object?> BuildFlatPayload(Snapshot snapshot)
    {
        var flat = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        foreach (var (_, entries) in snapshot.Configs)
        {
            foreach (var (key, value) in entries)
            {
                flat[key] = value ?? "";
            }
        }

        foreach (var (_, entries) in snapshot.Secrets)
        {
            foreach (var (key, value) in entries)
            {
                flat[key] = value ?? "";
            }
        }

        return flat;
    }

    /// <summary>
    /// Removes the folder and all four files recursively. A failure is only logged, which leaves
    /// IsActive true.
    /// </summary>
    public static void Delete()
    {
        lock (Sync)
        {
            var dir = GetDirectory();
            if (!Directory.Exists(dir))
            {
                return;
            }

            try
            {
                Directory.Delete(dir, true);
                Console.WriteLine($"[Initialization] Deleted temp folder {dir}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Initialization] Failed to delete temp folder: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Does the same work as EnsureCreated without the lock or the log line, for setters that
    /// already hold Sync.
    /// </summary>
    private static void EnsureCreatedUnlocked()
    {
        var dir = GetDirectory();
        Directory.CreateDirectory(dir);
        EnsureFile(Path.Combine(dir, StatusFile), "{}");
        EnsureFile(Path.Combine(dir, ConfigsFile), "{}");
        EnsureFile(Path.Combine(dir, SecretsFile), "{}");
        EnsureFile(Path.Combine(dir, VersionsFile), "[]");
    }

    /// <summary>
    /// Never overwrites, so existing data survives repeated setup calls.
    /// </summary>
    private static void EnsureFile(string path, string defaultContent)
    {
        if (!File.Exists(path))
        {
            File.WriteAllText(path, defaultContent);
        }
    }

    private static string FilePath(string fileName) => Path.Combine(GetDirectory(), fileName);

    /// <summary>
    /// A missing, empty, malformed or unreadable file all read as an empty map. A setter that
    /// follows then writes back only that empty map plus its own change.
    /// </summary>
    private static Dictionary<string, object?> ReadMap(string fileName)
    {
        try
        {
            var path = FilePath(fileName);
            if (!File.Exists(path))
            {
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            }

            var json = File.ReadAllText(path);
            // Deserialize returns null for a JSON literal null, and IgnoreCase turns that into an
            // empty map.
            return IgnoreCase(JsonSerializer.Deserialize<Dictionary<string, object?>>(json, JsonOptions));
        }
        catch
        {
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Overwrites the whole file with the given map.
    /// </summary>
    private static void WriteMap(string fileName, Dictionary<string, object?> map)
    {
        File.WriteAllText(FilePath(fileName), JsonSerializer.Serialize(map, JsonOptions));
    }

    private static Dictionary<string, Dictionary<string, object?>> ReadNestedMap(string fileName)
    {
        try
        {
            var path = FilePath(fileName);
            if (!File.Exists(path))
            {
                return new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
            }

            var json = File.ReadAllText(path);
            // Inner maps deserialize with the default case-sensitive comparer until IgnoreCase
            // re-keys them below.
            var deserialized = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, object?>>>(json, JsonOptions);
            if (deserialized == null)
            {
                return new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
            }

            // This copy makes component-code lookups case-insensitive, so "obrovik_core" and
            // "OBROVIK_CORE" refer to the same entry.
            return new Dictionary<string, Dictionary<string, object?>>(
                deserialized.ToDictionary(kv => kv.Key, kv => IgnoreCase(kv.Value)),
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void WriteNestedMap(string fileName, Dictionary<string, Dictionary<string, object?>> map)
    {
        File.WriteAllText(FilePath(fileName), JsonSerializer.Serialize(map, JsonOptions));
    }

    /// <summary>
    /// Same reading rules as ReadNestedMap, but values are typed as strings. A non-string JSON
    /// value fails deserialization and the whole file reads as empty.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string?>> ReadSecretMap()
    {
        try
        {
            var path = FilePath(SecretsFile);
            if (!File.Exists(path))
            {
                return new Dictionary<string, Dictionary<string, string?>>(StringComparer.OrdinalIgnoreCase);
            }

            var json = File.ReadAllText(path);
            var deserialized = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string?>>>(json, JsonOptions);
            if (deserialized == null)
            {
                return new Dictionary<string, Dictionary<string, string?>>(StringComparer.OrdinalIgnoreCase);
            }

            return new Dictionary<string, Dictionary<string, string?>>(
                deserialized.ToDictionary(kv => kv.Key, kv => IgnoreCase(kv.Value)),
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, Dictionary<string, string?>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Copies with the indexer, so keys that differ only in case collapse to one entry and the
    /// later one wins. A null source gives an empty map.
    /// </summary>
    private static Dictionary<string, T> IgnoreCase<T>(Dictionary<string, T>? source)
    {
        var copy = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        if (source != null)
        {
            foreach (var (key, value) in source)
            {
                copy[key] = value;
            }
        }

        return copy;
    }

    /// <summary>
    /// Overwrites secrets.json with all components at once.
    /// </summary>
    private static void WriteSecretMap(Dictionary<string, Dictionary<string, string?>> map)
    {
        File.WriteAllText(FilePath(SecretsFile), JsonSerializer.Serialize(map, JsonOptions));
    }

    /// <summary>
    /// A missing or unparsable file gives an empty list, and QueueVersion then rewrites the file
    /// with only its new entry.
    /// </summary>
    private static List<VersionEntry> ReadVersions()
    {
        try
        {
            var path = FilePath(VersionsFile);
            if (!File.Exists(path))
            {
                return new List<VersionEntry>();
            }

            var json = File.ReadAllText(path);
            // A JSON null becomes an empty list here, so callers never get null.
            return JsonSerializer.Deserialize<List<VersionEntry>>(json, JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static void WriteVersions(List<VersionEntry> versions)
    {
        File.WriteAllText(FilePath(VersionsFile), JsonSerializer.Serialize(versions, JsonOptions));
    }

    /// <summary>
    /// One queued install record as stored in versions.json. Version defaults to "unknown" when the
    /// property is missing from the file.
    /// </summary>
    private sealed class VersionEntry
    {
        public string Code { get; set; } = "";

        public string Version { get; set; } = "unknown";

        public string Type { get; set; } = "";

        public string? Channel { get; set; }
    }

    /// <summary>
    /// An in-memory copy of all four files read under one lock, so Commit and GetFlatPayload work
    /// on a consistent view.
    /// </summary>
    private sealed class Snapshot
    {
        public Dictionary<string, object?> Status { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, Dictionary<string, object?>> Configs { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, Dictionary<string, string?>> Secrets { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public List<VersionEntry> Versions { get; set; } = [];
    }
}
