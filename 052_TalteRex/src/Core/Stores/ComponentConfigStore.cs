/*
 * Holds per-component settings as a two-level map (component code, then key) and serves reads from
 * memory. It loads a component's rows from the OBROVIK_CORE_CONFIGS collection on its first read and
 * writes changes back through the core action dispatcher, either one row at a time or as one bulk
 * insert. While InitializationTempStore is active, reads and plain writes go to that store
 * instead, and the database is not touched. When a read fails, a probe of the collection list
 * decides whether the workspace is simply fresh and empty or its state is unknown, in which case
 * the read is retried later.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Core.Initialization;
using TalteRex.Core.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Stores;

internal class ComponentConfigStore
{
    private readonly IServiceProvider? _services;
    /// <summary>
    /// Maps component code to its section of key/value pairs. The outer map and every section
    /// created in this class compare keys case-insensitively, so "Port" and "port" address the same
    /// entry.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object?>> _configs
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards both _configs and _hydratedFromDatabase. Every database call runs outside this lock,
    /// which is held only for in-memory reads and writes.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Component codes whose section needs no database load, plus "*" after a full load. A code is
    /// added when it is loaded, set or found empty, and removed again when a load fails, so the
    /// next read retries.
    /// </summary>
    private readonly HashSet<string> _hydratedFromDatabase = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts hydrations running on the current async flow. Callees of EnsureHydrated, including
    /// the dispatcher's GetRecords handling, inherit the raised value, and a nested hydrate returns
    /// at once instead of starting another load.
    /// </summary>
    private static readonly AsyncLocal<int> HydrateDepth = new();

    /// <summary>
    /// With no service provider there is no dispatcher, so writes stay in memory only and every
    /// hydrate reports failure.
    /// </summary>
    public ComponentConfigStore(IServiceProvider? services = null)
    {
        _services = services;
    }

    /// <summary>
    /// Returns string.Empty both for a missing key and for a stored null, so callers cannot tell
    /// the two apart; PeekConfig returns null instead.
    /// </summary>
    public async Task<object?> GetConfig(string code, string key)
    {
        if (InitializationTempStore.IsActive())
            return NormalizeJsonElement(InitializationTempStore.GetConfig(code, key)) ?? string.Empty;

        // The hydrate result is ignored here: if the load fails, whatever memory already holds is
        // returned, and the next read tries the load again.
        await EnsureHydrated(code).ConfigureAwait(false);
        lock (_lock)
        {
            if (_configs.TryGetValue(code, out var section)
                && section.TryGetValue(key, out var value))
                return NormalizeJsonElement(value) ?? string.Empty;

            return string.Empty;
        }
    }

    /// <summary>
    /// Synchronous read of a config value only if already in memory (no hydrate).
    /// </summary>
    public object? PeekConfig(string code, string key)
    {
        // Unlike GetConfig, this never starts a database load, so a component that has not been
        // read yet yields null even if the database has rows for it.
        if (InitializationTempStore.IsActive())
            return NormalizeJsonElement(InitializationTempStore.GetConfig(code, key));

        lock (_lock)
        {
            if (_configs.TryGetValue(code, out var section)
                && section.TryGetValue(key, out var value))
                return NormalizeJsonElement(value);

            return null;
        }
    }

    public async Task<Dictionary<string, object?>> GetConfigByCode(string code)
    {
        if (InitializationTempStore.IsActive())
        {
            // Null values become string.Empty here as well, and the returned map is a copy, so
            // callers may change it without touching the store.
            return InitializationTempStore.GetConfigByCode(code)
                .ToDictionary(
                    x => x.Key,
                    x => NormalizeJsonElement(x.Value) ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase);
        }

        await EnsureHydrated(code).ConfigureAwait(false);
        lock (_lock)
        {
            // The copy is built while holding the lock, so it reflects one consistent state of the
            // section.
            if (_configs.TryGetValue(code, out var section))
                return section.ToDictionary(
                    x => x.Key,
                    x => NormalizeJsonElement(x.Value) ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase);

            return new Dictionary<string, object?>();
        }
    }

    /// <summary>
    /// Returns key names only, without their component codes, merged across all components. For
    /// example, "Port" in component A and "port" in B yield a single entry.
    /// </summary>
    public async Task<IEnumerable<string>> GetAllConfigKeys()
    {
        // During initialization no keys are listed, even if the temporary store holds some.
        if (InitializationTempStore.IsActive())
            return Array.Empty<string>();

        // A null code makes the hydrate load every row of the collection and mark "*".
        await EnsureHydrated(null).ConfigureAwait(false);
        lock (_lock)
        {
            return _configs.SelectMany(x => x.Value.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// The in-memory value is set before persisting, so if the database insert throws, memory keeps
    /// the new value.
    /// </summary>
    public async Task SetConfig(string code, string key, object? value)
    {
        // While initialization runs, the value goes only to the temporary store and neither memory
        // nor the database is changed.
        if (InitializationTempStore.IsActive())
        {
            InitializationTempStore.SetConfig(code, key, value);
            return;
        }

        SetInMemory(code, key, value);
        await PersistToDatabase(code, key, value).ConfigureAwait(false);
    }

    /// <summary>
    /// Set one config and persist immediately. <c>deleteFirst:false</c> skips deleting the existing row;
    /// throws when the insert does not succeed.
    /// </summary>
    internal async Task PersistNow(string code, string key, object? value, bool deleteFirst = true)
    {
        // Unlike SetConfig, this skips the InitializationTempStore check, so it writes to memory
        // and the database even during initialization.
        SetInMemory(code, key, value);
        Console.WriteLine($"[ConfigStore] PersistNow {code}.{key} deleteFirst={deleteFirst}");
        await PersistToDatabase(code, key, value, deleteFirst).ConfigureAwait(false);
    }

    /// <summary>
    /// Insert many config rows and throw on any failure.
    /// </summary>
    internal async Task InsertManyNow(IReadOnlyList<(string Code, string Key, object? Value)> entries)
    {
        // A null or empty list returns without touching memory or the database.
        if (entries == null || entries.Count == 0)
        {
            Console.WriteLine("[ConfigStore] InsertManyNow skipped — no rows.");
            return;
        }

        // The rows are built and memory is updated in one pass, so memory holds every entry before
        // the single database call. No existing rows are deleted first, so earlier rows for the
        // same code and key stay stored.
        var rows = new List<Dictionary<string, object?>>(entries.Count);
        foreach (var e in entries)
        {
            SetInMemory(e.Code, e.Key, e.Value);
            rows.Add(new Dictionary<string, object?>
            {
                ["ComponentCode"] = e.Code,
                ["Key"] = e.Key,
                ["Value"] = SerializeValue(e.Value),
            });
        }

        // Without a dispatcher the entries stay in memory only, and no error is raised.
        var dispatcher = _services?.GetService<ICoreActionDispatcher>();
        if (dispatcher == null)
        {
            Console.WriteLine($"[ConfigStore] Dispatcher unavailable; kept in memory only ({rows.Count} row(s)).");
            return;
        }

        var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");
        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertMultipleRecords,
            Data = new InsertMutipleRecordsModel
            {
                Collection = "OBROVIK_CORE_CONFIGS",
                UserId = Guid.Empty,
                Data = rows,
            }
        };

        Console.WriteLine($"[ConfigStore] InsertManyNow InsertMultiple {rows.Count}…");
        // All rows go in one InsertMultipleRecords action. A failure throws after memory has
        // already been updated.
        var result = await dispatcher.RunAction(caller, request).ConfigureAwait(false);
        Console.WriteLine(
            $"[ConfigStore] InsertManyNow done success={result.Success} code={result.ErrorCode} msg={result.Message} extra={result.AdditionalErrorInformation}");
        if (!result.Success)
            throw new InvalidOperationException(
                $"Failed to save configs ({rows.Count}): {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        Console.WriteLine($"[ConfigStore] InsertManyNow ok ({rows.Count})");
    }

    /// <summary>
    /// Replaces all in-memory configs with the provided set and, if requested, replaces the
    /// stored rows with it too.
    /// </summary>
    public async Task ReplaceAll(IReadOnlyList<(string Code, string Key, object? Value)> entries, bool persistToDatabase = true)
    {
        Console.WriteLine($"[ConfigStore] ReplaceAll enter count={entries?.Count ?? 0} persist={persistToDatabase}");
        // A null or empty list leaves memory untouched; the store is cleared only when there is
        // something to put in its place.
        if (entries == null || entries.Count == 0)
        {
            Console.WriteLine("[ConfigStore] ReplaceAll skipped — no rows.");
            return;
        }

        lock (_lock)
        {
            // Clearing the marks together with the data means no stale mark survives for a code
            // that is absent from the new set.
            _configs.Clear();
            _hydratedFromDatabase.Clear();
            foreach (var e in entries)
            {
                if (!_configs.TryGetValue(e.Code, out var section))
                {
                    section = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    _configs[e.Code] = section;
                }
                section[e.Key] = e.Value;
                // Each supplied code is marked as loaded, so reads of it are served from memory
                // and trigger no database load.
                _hydratedFromDatabase.Add(e.Code);
            }
            // Marking "*" stops a later GetAllConfigKeys from reloading the whole collection over
            // the replaced set.
            _hydratedFromDatabase.Add("*");
        }

        if (!persistToDatabase)
        {
            Console.WriteLine($"[ConfigStore] ReplaceAll memory only ({entries.Count} row(s))");
            return;
        }

        // A full replace first deletes every stored row, so settings left out of the new set do
        // not come back at the next load. A failed delete throws before anything is inserted.
        var dispatcher = _services?.GetService<ICoreActionDispatcher>();
        if (dispatcher != null)
        {
            var cleared = await dispatcher.RunAction(new ActionCallerContext(CallerType.Component, "OBROVIK_CORE"), new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel { Collection = "OBROVIK_CORE_CONFIGS", Parameters = new List<DatabaseQuerySearchItem>() }
            }).ConfigureAwait(false);
            if (!cleared.Success)
                throw new InvalidOperationException($"Failed to clear configs: {cleared.ErrorCode} {cleared.Message} {cleared.AdditionalErrorInformation}");
        }
        // An InsertManyNow failure propagates after memory has already been replaced.
        await InsertManyNow(entries).ConfigureAwait(false);
        Console.WriteLine("[ConfigStore] ReplaceAll done");
    }

    /// <summary>
    /// Creates the section on first use. Marking the code means later reads of it are served from
    /// memory and no database load for it follows.
    /// </summary>
    private void SetInMemory(string code, string key, object? value)
    {
        lock (_lock)
        {
            if (!_configs.TryGetValue(code, out var section))
            {
                section = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                _configs[code] = section;
            }

            section[key] = value;
            _hydratedFromDatabase.Add(code);
        }
    }

    /// <summary>Returns false if hydrate could not read from database (do not mark code as hydrated).</summary>
    public Task<bool> EnsureConfigsReadable(string code) => EnsureHydrated(code);

    /// <summary>
    /// Returns true when the data is loaded, when a load is already marked or nested, or during
    /// initialization. It returns false only when the read failed and the workspace state stays
    /// unknown.
    /// </summary>
    private async Task<bool> EnsureHydrated(string? code)
    {
        if (InitializationTempStore.IsActive())
            return true;

        // A blank or null code means all components and is tracked under the mark "*".
        var mark = string.IsNullOrWhiteSpace(code) ? "*" : code;
        if (HydrateDepth.Value > 0)
        {
            Console.WriteLine(
                $"[ConfigStore] Hydrate nested skip code={mark} (depth={HydrateDepth.Value}) — avoid GetRecords deadlock");
            return true;
        }

        // The mark is added inside the same lock as the check, so a concurrent caller for the same
        // code returns at once instead of starting a second load.
        lock (_lock)
        {
            if (_hydratedFromDatabase.Contains(mark)
                || (!string.IsNullOrWhiteSpace(code) && _hydratedFromDatabase.Contains(code)))
                return true;

            _hydratedFromDatabase.Add(mark);
        }

        Console.WriteLine($"[ConfigStore] Hydrate start code={mark}");
        // Raised before calling into the dispatcher and lowered in finally, so nested reads during
        // GetRecords see depth > 0 on every path.
        HydrateDepth.Value++;
        try
        {
            Console.WriteLine($"[ConfigStore] Hydrate resolving ICoreActionDispatcher…");
            var ok = await HydrateFromDatabase(code).ConfigureAwait(false);
            if (!ok)
            {
                // Removing the mark makes the next read attempt the load again.
                Unmark(mark, code);
                Console.WriteLine($"[ConfigStore] Hydrate end code={mark} — FAILED, will retry on next read");
                return false;
            }

            Console.WriteLine($"[ConfigStore] Hydrate end code={mark}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ConfigStore] Hydrate CRASHED before end code={mark}: {ex}");
            // On an exception the mark is cleared as well, and the exception is rethrown to the
            // caller.
            Unmark(mark, code);
            throw;
        }
        finally
        {
            HydrateDepth.Value--;
        }
    }

    /// <summary>
    /// Records that a code, or "*" for a blank code, needs no further load, for cases where the
    /// database answered with no rows.
    /// </summary>
    private void MarkHydrated(string? code)
    {
        lock (_lock)
        {
            _hydratedFromDatabase.Add(string.IsNullOrWhiteSpace(code) ? "*" : code);
        }
    }

    private void Unmark(string mark, string? code)
    {
        lock (_lock)
        {
            _hydratedFromDatabase.Remove(mark);
            if (!string.IsNullOrWhiteSpace(code))
                _hydratedFromDatabase.Remove(code);
        }
    }

    /// <summary>
    /// Returns true when the database gave a definite answer (rows, no data, or a fresh workspace)
    /// and false when the state is unknown. Without a dispatcher it returns false, so nothing is
    /// marked.
    /// </summary>
    private async Task<bool> HydrateFromDatabase(string? code)
    {
        var dispatcher = _services?.GetService<ICoreActionDispatcher>();
        if (dispatcher == null)
        {
            Console.WriteLine("[ConfigStore] Hydrate skipped — no dispatcher");
            return false;
        }
        Console.WriteLine("[ConfigStore] Hydrate dispatcher resolved OK");

        try
        {
            // With a code, the query filters on ComponentCode case-insensitively; without one, no
            // parameter is added and every row is requested.
            var parameters = new List<DatabaseQuerySearchItem>();
            if (!string.IsNullOrWhiteSpace(code))
            {
                parameters.Add(new DatabaseQuerySearchItem
                {
                    Name = "ComponentCode",
                    Value = code,
                    Condition = AttributeCondition.Equal,
                    CaseSensitive = false,
                });
            }

            var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_CORE_CONFIGS",
                    Parameters = parameters,
                }
            };

            Console.WriteLine("[ConfigStore] Hydrate RunAction GetRecords…");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = await dispatcher.RunAction(caller, request).ConfigureAwait(false);
            sw.Stop();
            Console.WriteLine($"[ConfigStore] Hydrate GetRecords in {sw.ElapsedMilliseconds}ms success={result.Success} code={result.ErrorCode} msg={result.Message}");
            // A NO_DATA_FOUND error code is the one failure accepted as a definite "empty". Any
            // other failure goes through the workspace probe.
            if (!result.Success)
            {
                if (string.Equals(
                        result.ErrorCode,
                        ErrorCodes.Get().Database().NO_DATA_FOUND.Code,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Definitive answer: database reachable, nothing stored yet for this code.
                    MarkHydrated(code);
                    return true;
                }

                // Every other failure counts as "unknown" until a workspace probe says otherwise.
                return await ResolveFailedReadAsync(dispatcher, code).ConfigureAwait(false);
            }

            if (result.Data == null)
            {
                // No data: nothing to hydrate.
                MarkHydrated(code);
                return true;
            }

            // Data that is not a sequence of row dictionaries is handled like an empty result, and
            // the call still counts as a success.
            var rows = result.Data as IEnumerable<Dictionary<string, object?>>
                       ?? Enumerable.Empty<Dictionary<string, object?>>();

            int applied = 0;
            lock (_lock)
            {
                foreach (var row in rows)
                {
                    var compCode = ReadString(row, "ComponentCode");
                    var key = ReadString(row, "Key");
                    // Rows lacking a component code or key are skipped and not counted in applied.
                    if (string.IsNullOrWhiteSpace(compCode) || string.IsNullOrWhiteSpace(key))
                        continue;

                    if (!_configs.TryGetValue(compCode, out var section))
                    {
                        section = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                        _configs[compCode] = section;
                    }

                    // Values are stored as text and decoded on load. When several rows share a
                    // code and key, the one read last wins.
                    section[key] = DeserializeValue(ReadString(row, "Value"));
                    _hydratedFromDatabase.Add(compCode);
                    applied++;
                }

                // The requested code, or "*", is marked even when no row matched, so an empty
                // component is not queried again.
                if (!string.IsNullOrWhiteSpace(code))
                    _hydratedFromDatabase.Add(code);
                else
                    _hydratedFromDatabase.Add("*");
            }

            Console.WriteLine($"[ConfigStore] Hydrate applied {applied} row(s)");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ConfigStore] Hydrate failed: {ex}");
            return await ResolveFailedReadAsync(dispatcher, code).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Interprets a failed config read: a workspace probe decides between a fresh
    /// workspace (mark hydrated) and a real "database not ready" (stay unknown).
    /// </summary>
    private async Task<bool> ResolveFailedReadAsync(ICoreActionDispatcher dispatcher, string? code)
    {
        // The probe runs only after a failed read and turns it into one of three outcomes:
        // unreachable, collection present, or collection absent.
        var (reachable, configsCollectionExists) = await ProbeWorkspaceAsync(dispatcher).ConfigureAwait(false);
        if (!reachable)
            return false; // could not even list collections — unknown, retry later

        // The collection exists, so the failed read cannot be taken as "empty". Returning false
        // keeps the code unmarked.
        if (configsCollectionExists)
        {
            // Collection exists but a filtered read failed — a real problem, not "empty".
            Console.WriteLine("[ConfigStore] Hydrate: configs collection exists but could not be read — status unknown, not empty");
            return false;
        }

        // The database answered and lists no configs collection, so the workspace is treated as
        // fresh and the code is marked as loaded with no values.
        MarkHydrated(code);
        Console.WriteLine("[ConfigStore] Hydrate: database answers and has no configs collection — fresh workspace, treating as empty");
        return true;
    }

    /// <summary>
    /// Asks the database which collections exist. Returns whether the database
    /// answered at all and whether OBROVIK_CORE_CONFIGS is among them.
    /// </summary>
    private static async Task<(bool Reachable, bool ConfigsCollectionExists)> ProbeWorkspaceAsync(
        ICoreActionDispatcher dispatcher)
    {
        // Any exception is turned into "unreachable", so a failure inside the probe never escapes
        // into the hydrate.
        try
        {
            var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCollectionsList,
                Data = new GetCollectionsListModel(),
            };

            var result = await dispatcher.RunAction(caller, request).ConfigureAwait(false);
            if (!result.Success)
            {
                Console.WriteLine($"[ConfigStore] Workspace probe: unreachable (code={result.ErrorCode})");
                return (false, false);
            }

            // Data that is not a sequence of strings counts as an empty list. That reads as a
            // reachable database without the collection, which ResolveFailedReadAsync treats as a
            // fresh workspace.
            var names = result.Data as IEnumerable<string> ?? Enumerable.Empty<string>();
            var exists = names.Any(c => string.Equals(c, "OBROVIK_CORE_CONFIGS", StringComparison.OrdinalIgnoreCase));
            Console.WriteLine($"[ConfigStore] Workspace probe: reachable, configsCollection={exists}");
            return (true, exists);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ConfigStore] Workspace probe threw: {ex.Message}");
            return (false, false);
        }
    }

    private async Task PersistToDatabase(string code, string key, object? value, bool deleteFirst = true)
    {
        Console.WriteLine($"[ConfigStore] PersistToDatabase enter {code}.{key} deleteFirst={deleteFirst}");
        // Without a dispatcher this returns quietly and the value stays in memory only; no error
        // is raised.
        var dispatcher = _services?.GetService<ICoreActionDispatcher>();
        if (dispatcher == null)
        {
            Console.WriteLine($"[ConfigStore] Dispatcher unavailable; kept in memory only: {code}.{key}");
            return;
        }

        var serialized = SerializeValue(value);
        var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");

        // The delete removes earlier rows with the same code and key, matched case-insensitively,
        // so the later insert leaves a single row. With deleteFirst false, earlier rows remain
        // stored.
        if (deleteFirst)
        {
            var deleteRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_CORE_CONFIGS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "ComponentCode",
                            Value = code,
                            Condition = AttributeCondition.Equal,
                            CaseSensitive = false,
                        },
                        new DatabaseQuerySearchItem
                        {
                            Name = "Key",
                            Value = key,
                            Condition = AttributeCondition.Equal,
                            CaseSensitive = false,
                        },
                    }
                }
            };

            Console.WriteLine($"[ConfigStore] Persist delete {code}.{key}…");
            // A failed delete throws, so the insert cannot add a second row.
            var del = await dispatcher.RunAction(caller, deleteRequest).ConfigureAwait(false);
            Console.WriteLine($"[ConfigStore] Persist delete done success={del.Success} code={del.ErrorCode}");
            if (!del.Success)
                throw new InvalidOperationException($"[ConfigStore] Delete {code}.{key}: {del.ErrorCode} {del.Message}");
        }

        var insertRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_CORE_CONFIGS",
                UserId = Guid.Empty,
                Data = new Dictionary<string, object?>
                {
                    ["ComponentCode"] = code,
                    ["Key"] = key,
                    ["Value"] = serialized,
                }
            }
        };

        Console.WriteLine($"[ConfigStore] Persist insert {code}.{key}…");
        var result = await dispatcher.RunAction(caller, insertRequest).ConfigureAwait(false);
        // Only a failed insert throws; memory already holds the value at this point.
        if (!result.Success)
            throw new InvalidOperationException(
                $"Failed to save config {code}.{key}: {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        Console.WriteLine($"[ConfigStore] Persist insert {code}.{key} ok");
    }

    /// <summary>
    /// Returns null for a missing column, and otherwise the value's ToString text, which is also
    /// null for a stored null.
    /// </summary>
    private static string? ReadString(Dictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var v) ? v?.ToString() : null;

    /// <summary>
    /// Strings are written unquoted, booleans as "true" or "false", and numbers in invariant
    /// culture, so 1.5 becomes "1.5". Null becomes an empty string, and any other object becomes
    /// JSON text.
    /// </summary>
    private static string SerializeValue(object? value)
    {
        var normalized = NormalizeJsonElement(value);

        return normalized switch
        {
            null => string.Empty,
            string s => s,
            bool b => b ? "true" : "false",
            byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal
                => Convert.ToString(normalized, CultureInfo.InvariantCulture) ?? string.Empty,
            _ => JsonSerializer.Serialize(normalized),
        };
    }

    /// <summary>
    /// Blank text decodes to string.Empty. Because strings are written without quotes, the stored
    /// text alone decides the type on reading.
    /// </summary>
    private static object? DeserializeValue(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var trimmed = raw.Trim();
        // A cheap first-character test avoids parsing plain words. For example, "hello" is
        // returned as is, while "42" and "-3" are parsed.
        var looksLikeJson = trimmed.Length > 0 &&
                            (trimmed[0] == '"' || trimmed[0] == '{' || trimmed[0] == '[' ||
                             trimmed == "true" || trimmed == "false" || trimmed == "null" ||
                             char.IsDigit(trimmed[0]) || trimmed[0] == '-');

        if (looksLikeJson)
        {
            try
            {
                // Parsing yields a JsonElement, which is normalized, so "42" becomes the long 42
                // and "1.5" becomes the double 1.5. Text that starts like JSON but fails to parse,
                // such as "-x", falls through to the raw string.
                return NormalizeJsonElement(JsonSerializer.Deserialize<object?>(raw)) ?? string.Empty;
            }
            catch
            {
                // Fall back to raw string when payload is not valid JSON.
            }
        }

        return raw;
    }

    /// <summary>
    /// Turns a JsonElement into a plain value; any other value passes through unchanged.
    /// </summary>
    private static object? NormalizeJsonElement(object? value)
    {
        if (value is JsonElement element)
        {
            // Integers that fit a long become long, and other numbers become double when they fit.
            // Numbers that fit neither, as well as objects and arrays, are returned as their raw
            // JSON text.
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt64(out var n) ? n : element.TryGetDouble(out var d) ? d : element.GetRawText(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => element.GetRawText(),
            };
        }

        return value;
    }
}
