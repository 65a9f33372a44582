/*
 * Keeps each component's configuration in memory, keyed by component code and then setting key,
 * and backs it with the core configs collection through database actions sent to the dispatcher.
 * While InitializationTempStore is active, every public read and write goes to that temp store and
 * neither memory nor the database is touched. Reads first call EnsureHydrated, which loads rows
 * for one code, or for all codes under the "*" mark, at most once and lets concurrent callers
 * share a load that is still running. Writes update memory first and then store each value as a
 * string, which DeserializeValue turns back into a typed value on load. All shared state is
 * guarded by _lock, which is never held across an await.
 */
using System.Diagnostics;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Core.Initialization;
using TalteRex.Core.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Stores;

internal class ComponentConfigStore
{
    // Re-entrancy guard: EnsureHydrated calls made while a hydrate is already
    // running on the same async flow are skipped, so they don't issue a second
    // GetRecords through the dispatcher that waits on the first one.
    private static readonly AsyncLocal<int> HydrateDepth = new AsyncLocal<int>();

    /// <summary>
    /// Both levels compare keys with OrdinalIgnoreCase, so "Theme" and "theme" are the same
    /// setting. Values are kept as callers or DeserializeValue supplied them and are passed through
    /// NormalizeJsonElement on every read.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object>> _configs =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _configs, _hydratedFromDatabase and _hydrating; every block under it is synchronous,
    /// so awaits happen before or after taking it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Holds codes, plus "*" for a full load, that need no further database load. SetInMemory also
    /// adds the code, so writing a value before the first read of that code stops any later load
    /// for it.
    /// </summary>
    private readonly HashSet<string> _hydratedFromDatabase = new(StringComparer.OrdinalIgnoreCase);
    // Loads still running, keyed by code or "*", so concurrent callers can wait for them.
    private readonly Dictionary<string, Task> _hydrating = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When null, no dispatcher can be resolved, so loads are skipped and writes stay in memory
    /// only.
    /// </summary>
    private readonly IServiceProvider? _services;

    public ComponentConfigStore(IServiceProvider? services = null)
    {
        _services = services;
    }

    /// <summary>
    /// Never returns null: a missing code, a missing key or a stored null all come back as an empty
    /// string.
    /// </summary>
    public async Task<object> GetConfig(string code, string key)
    {
        if (InitializationTempStore.IsActive())
        {
            return NormalizeJsonElement(InitializationTempStore.GetConfig(code, key)) ?? string.Empty;
        }

        // Hydration must finish before the lock is taken, since an await cannot happen inside a
        // lock block.
        await EnsureHydrated(code).ConfigureAwait(false);
        lock (_lock)
        {
            if (
                _configs.TryGetValue(code, out var codeConfigs)
                && codeConfigs.TryGetValue(key, out var value)
            )
            {
                return NormalizeJsonElement(value) ?? string.Empty;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Reads only what is already in memory and never triggers a load, so a value still in the
    /// database returns null here. Unlike GetConfig, a missing value gives null rather than an
    /// empty string.
    /// </summary>
    public object? PeekConfig(string code, string key)
    {
        if (InitializationTempStore.IsActive())
        {
            return NormalizeJsonElement(InitializationTempStore.GetConfig(code, key));
        }

        lock (_lock)
        {
            if (
                _configs.TryGetValue(code, out var codeConfigs)
                && codeConfigs.TryGetValue(key, out var value)
            )
            {
                return NormalizeJsonElement(value);
            }

            return null;
        }
    }

    /// <summary>
    /// Returns a new dictionary, so callers can change it without affecting the store; null values
    /// become empty strings.
    /// </summary>
    public async Task<Dictionary<string, object>> GetConfigByCode(string code)
    {
        if (InitializationTempStore.IsActive())
        {
            return InitializationTempStore
                .GetConfigByCode(code)
                .ToDictionary(
                    x => x.Key,
                    x => NormalizeJsonElement(x.Value) ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase
                );
        }

        await EnsureHydrated(code).ConfigureAwait(false);
        lock (_lock)
        {
            // This copy compares keys case-insensitively, like the temp-store branch.
            return _configs.TryGetValue(code, out var codeConfigs)
                ? codeConfigs.ToDictionary(
                    x => x.Key,
                    x => NormalizeJsonElement(x.Value) ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase
                )
                : new Dictionary<string, object>();
        }
    }

    /// <summary>
    /// During initialization this returns no keys even if the temp store holds some.
    /// </summary>
    public async Task<IEnumerable<string>> GetAllConfigKeys()
    {
        if (InitializationTempStore.IsActive())
        {
            return Array.Empty<string>();
        }

        // No code means the "*" mark, which loads every row in the collection.
        await EnsureHydrated().ConfigureAwait(false);
        lock (_lock)
        {
            // Keys from different codes that differ only in case collapse into one entry.
            return _configs
                .SelectMany(x => x.Value.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Memory changes before persistence, so if PersistToDatabase throws, the exception reaches the
    /// caller while the new value stays in memory.
    /// </summary>
    public async Task SetConfig(string code, string key, object value)
    {
        if (InitializationTempStore.IsActive())
        {
            InitializationTempStore.SetConfig(code, key, value);
            return;
        }

        SetInMemory(code, key, value);
        await PersistToDatabase(code, key, value).ConfigureAwait(false);
    }

    /// <summary>Updates memory and persists immediately, awaiting the database.</summary>
    internal async Task PersistNow(string code, string key, object value, bool deleteFirst = true)
    {
        // Unlike SetConfig, there is no temp-store check, so this writes to memory and the
        // database even during initialization.
        SetInMemory(code, key, value);
        Console.WriteLine($"[ConfigStore] PersistNow {code}.{key} deleteFirst={deleteFirst}");
        await PersistToDatabase(code, key, value, deleteFirst).ConfigureAwait(false);
    }

    /// <summary>Persists all entries with a single InsertMultipleRecords call.</summary>
    internal async Task InsertManyNow(IReadOnlyList<(string ComponentCode, string Key, object Value)> entries)
    {
        if (entries == null || entries.Count == 0)
        {
            Console.WriteLine("[ConfigStore] InsertManyNow skipped — no rows.");
            return;
        }

        var rows = new List<Dictionary<string, object>>(entries.Count);
        // Every entry lands in memory before the dispatcher is looked up, so a missing dispatcher
        // or a failed insert still leaves all values in memory.
        foreach (var (componentCode, key, value) in entries)
        {
            SetInMemory(componentCode, key, value);
            rows.Add(new Dictionary<string, object>
            {
                ["ComponentCode"] = componentCode,
                ["Key"] = key,
                ["Value"] = SerializeValue(value),
            });
        }

        var dispatcher = _services?.GetService<ICoreActionDispatcher>();
        if (dispatcher is null)
        {
            Console.WriteLine($"[ConfigStore] Dispatcher unavailable; kept in memory only ({rows.Count} row(s)).");
            return;
        }

        // Every database action in this class is sent under this same component caller context.
        var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");
        var action = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertMultipleRecords,
            Data = new InsertMutipleRecordsModel
            {
                Collection = CorePersistenceCollections.Configs,
                UserId = Guid.Empty,
                Data = rows,
            },
        };

        Console.WriteLine($"[ConfigStore] InsertManyNow InsertMultiple {rows.Count}…");
        var result = await dispatcher.RunAction(caller, action).ConfigureAwait(false);
        Console.WriteLine(
            $"[ConfigStore] InsertManyNow done success={result.Success} code={result.ErrorCode} msg={result.Message} extra={result.AdditionalErrorInformation}"
        );
        // A failure throws after memory has been updated, so memory and the database can differ
        // until the next successful save.
        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"Failed to save configs ({rows.Count}): {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}"
            );
        }

        Console.WriteLine($"[ConfigStore] InsertManyNow ok ({rows.Count})");
    }

    /// <summary>
    /// Replaces the whole in-memory map with the given entries and, when persistToDatabase is true,
    /// replaces every stored row with them as well.
    /// </summary>
    public async Task ReplaceAll(
        IReadOnlyList<(string ComponentCode, string Key, object Value)> entries,
        bool persistToDatabase = true)
    {
        Console.WriteLine($"[ConfigStore] ReplaceAll enter count={entries?.Count ?? 0} persist={persistToDatabase}");
        // An empty or null list returns before anything is cleared, so this cannot be used to wipe
        // the store.
        if (entries == null || entries.Count == 0)
        {
            Console.WriteLine("[ConfigStore] ReplaceAll skipped — no rows.");
            return;
        }

        lock (_lock)
        {
            _configs.Clear();
            _hydratedFromDatabase.Clear();
            foreach (var (componentCode, key, value) in entries)
            {
                if (!_configs.TryGetValue(componentCode, out var codeConfigs))
                {
                    codeConfigs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    _configs[componentCode] = codeConfigs;
                }

                codeConfigs[key] = value;
                // Each code present and, below, the "*" mark are flagged as loaded, so no later
                // EnsureHydrated call overwrites the replaced values with older database rows.
                _hydratedFromDatabase.Add(componentCode);
            }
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
        // Without a dispatcher the delete is skipped; InsertManyNow then finds none either and
        // keeps the entries in memory only.
        if (dispatcher != null)
        {
            var cleared = await dispatcher.RunAction(new ActionCallerContext(CallerType.Component, "OBROVIK_CORE"), new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel { Collection = CorePersistenceCollections.Configs, Parameters = new List<DatabaseQuerySearchItem>() }
            }).ConfigureAwait(false);
            if (!cleared.Success)
                throw new InvalidOperationException($"Failed to clear configs: {cleared.ErrorCode} {cleared.Message} {cleared.AdditionalErrorInformation}");
        }
        // InsertManyNow writes each entry to memory again with the same values, then inserts all
        // rows in one call.
        await InsertManyNow(entries).ConfigureAwait(false);
        Console.WriteLine("[ConfigStore] ReplaceAll done");
    }

    /// <summary>
    /// Creates the inner dictionary for a new code on first use and marks the code as loaded.
    /// </summary>
    private void SetInMemory(string code, string key, object value)
    {
        lock (_lock)
        {
            if (!_configs.TryGetValue(code, out var codeConfigs))
            {
                codeConfigs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                _configs[code] = codeConfigs;
            }

            codeConfigs[key] = value;
            _hydratedFromDatabase.Add(code);
        }
    }

    /// <summary>
    /// Runs at most one load per mark. The first caller for a mark records it in _hydrating and
    /// loads; a later caller awaits that task, or the running "*" load, instead of starting its
    /// own. For example, two concurrent GetConfig("A", ...) calls: the first adds "A" to both
    /// collections and loads, while the second finds the pending task and waits.
    /// </summary>
    private async Task EnsureHydrated(string? code = null)
    {
        if (InitializationTempStore.IsActive())
        {
            return;
        }

        // A null or blank code means a load of every code.
        var mark = string.IsNullOrWhiteSpace(code) ? "*" : code!;
        // Re-entry guard: nested calls inside the outer hydrate would fire
        // a second GetRecords request through the same dispatcher pipeline
        // and hang. Skip silently; the outer hydrate fills memory.
        if (HydrateDepth.Value > 0)
        {
            Console.WriteLine(
                $"[ConfigStore] Hydrate nested skip code={mark} (depth={HydrateDepth.Value}) — avoid GetRecords deadlock"
            );
            return;
        }

        Task? pending;
        TaskCompletionSource<bool>? loaded = null;
        lock (_lock)
        {
            // A load still running for this code or for "*" is awaited rather than skipped.
            pending = _hydrating.GetValueOrDefault(mark) ?? _hydrating.GetValueOrDefault("*");
            if (
                pending is null
                && (
                    _hydratedFromDatabase.Contains(mark)
                    || _hydratedFromDatabase.Contains("*")
                    || (!string.IsNullOrWhiteSpace(code) && _hydratedFromDatabase.Contains(code))
                )
            )
            {
                return;
            }
            // The mark is set before loading so concurrent callers don't start a second load. It
            // is kept if the load finds no dispatcher or gets a failed result; a load that throws
            // clears it so a later read retries.
            if (pending is null)
            {
                _hydratedFromDatabase.Add(mark);
                // RunContinuationsAsynchronously keeps waiting callers from running inline on this
                // thread when TrySetResult is called in the finally block.
                loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _hydrating[mark] = loaded.Task;
            }
        }

        if (pending is not null)
        {
            // The shared task always completes successfully, even when the load threw, so waiters
            // never see the loader's exception and just read whatever memory then holds.
            await pending.ConfigureAwait(false);
            return;
        }

        Console.WriteLine("[ConfigStore] Hydrate start code=" + mark);
        // The AsyncLocal value flows into everything awaited below, so an EnsureHydrated reached
        // from inside the dispatcher during this load sees a depth above zero.
        HydrateDepth.Value++;
        try
        {
            Console.WriteLine("[ConfigStore] Hydrate resolving ICoreActionDispatcher…");
            // HydrateFromDatabase catches failures inside its own try block, so this catch sees
            // only exceptions raised before that block, such as while resolving the dispatcher.
            await HydrateFromDatabase(code).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[ConfigStore] Hydrate CRASHED before end code={mark}: {ex}"
            );
            throw;
        }
        finally
        {
            HydrateDepth.Value--;
            lock (_lock)
            {
                // The entry is removed before the task is signalled, so a caller arriving
                // afterwards finds nothing pending and checks the loaded set instead.
                _hydrating.Remove(mark);
            }
            // loaded is non-null here, because this point is reached only on the path that created
            // it.
            loaded!.TrySetResult(true);
        }
        Console.WriteLine("[ConfigStore] Hydrate end code=" + mark);
    }

    /// <summary>
    /// Sends one GetRecords action, filtered by ComponentCode when a code is given and unfiltered
    /// otherwise, and merges the returned rows into memory.
    /// </summary>
    private async Task HydrateFromDatabase(string? code = null)
    {
        var dispatcher = _services?.GetService<ICoreActionDispatcher>();
        if (dispatcher is null)
        {
            Console.WriteLine("[ConfigStore] Hydrate skipped — no dispatcher");
            return;
        }
        Console.WriteLine("[ConfigStore] Hydrate dispatcher resolved OK");

        try
        {
            var searchParams = new List<DatabaseQuerySearchItem>();
            if (!string.IsNullOrWhiteSpace(code))
            {
                // The case-insensitive filter matches the OrdinalIgnoreCase keys used in memory.
                searchParams.Add(
                    new DatabaseQuerySearchItem
                    {
                        Name = "ComponentCode",
                        Value = code,
                        Condition = AttributeCondition.Equals,
                        CaseSensitive = false,
                    }
                );
            }

            var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = CorePersistenceCollections.Configs,
                    Parameters = searchParams,
                },
            };

            Console.WriteLine("[ConfigStore] Hydrate RunAction GetRecords…");
            var swHydrate = Stopwatch.StartNew();
            var result = await dispatcher.RunAction(caller, action).ConfigureAwait(false);
            swHydrate.Stop();
            Console.WriteLine(
                $"[ConfigStore] Hydrate GetRecords in {swHydrate.ElapsedMilliseconds}ms success={result.Success} code={result.ErrorCode} msg={result.Message}"
            );
            if (!result.Success || result.Data is null)
            {
                return;
            }

            // Data of any other shape yields no rows, yet the load still counts as done and the
            // mark is set below.
            var rows = result.Data switch
            {
                IEnumerable<Dictionary<string, object>> rowSet => rowSet,
                _ => Enumerable.Empty<Dictionary<string, object>>(),
            };

            var applied = 0;
            lock (_lock)
            {
                // A database row overwrites any value already in memory for the same code and key,
                // including one set before the load began.
                foreach (var row in rows)
                {
                    var componentCode = ReadString(row, "ComponentCode");
                    var configKey = ReadString(row, "Key");
                    if (
                        string.IsNullOrWhiteSpace(componentCode)
                        || string.IsNullOrWhiteSpace(configKey)
                    )
                    {
                        // Rows without a component code or key cannot be placed in the map and are
                        // ignored.
                        continue;
                    }

                    if (
                        !_configs.TryGetValue(componentCode, out var codeConfigs)
                    )
                    {
                        codeConfigs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        _configs[componentCode] = codeConfigs;
                    }

                    // The stored text is converted back to a typed value, so a row whose Value is
                    // "42" is read as 42L.
                    codeConfigs[configKey] = DeserializeValue(ReadString(row, "Value"));
                    _hydratedFromDatabase.Add(componentCode);
                    applied++;
                }

                // The requested code is marked even when it returned no rows, so a code with no
                // stored settings is not queried again.
                if (!string.IsNullOrWhiteSpace(code))
                {
                    _hydratedFromDatabase.Add(code);
                }
                else
                {
                    _hydratedFromDatabase.Add("*");
                }
            }

            Console.WriteLine($"[ConfigStore] Hydrate applied {applied} row(s)");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ConfigStore] Hydrate failed: {ex}");
            lock (_lock)
            {
                // Only the mark for this request is removed; codes already applied before the
                // failure stay marked as loaded.
                _hydratedFromDatabase.Remove(string.IsNullOrWhiteSpace(code) ? "*" : code!);
            }
        }
    }

    /// <summary>
    /// Stores one setting as a single row: it deletes existing rows for the code and key unless
    /// deleteFirst is false, then inserts the new serialized value.
    /// </summary>
    private async Task PersistToDatabase(string code, string key, object value, bool deleteFirst = true)
    {
        Console.WriteLine($"[ConfigStore] PersistToDatabase enter {code}.{key} deleteFirst={deleteFirst}");
        var dispatcher = _services?.GetService<ICoreActionDispatcher>();
        // Without a dispatcher this returns quietly, and the value exists only in memory.
        if (dispatcher is null)
        {
            Console.WriteLine("[ConfigStore] Dispatcher unavailable; kept in memory only: " + code + "." + key);
            return;
        }
        var serialized = SerializeValue(value);
        var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");

        // Deleting first stops duplicate rows for the same code and key, since the insert below
        // always adds a row. A failed delete throws, and the insert is skipped.
        if (deleteFirst)
        {
            var deleteReq = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = CorePersistenceCollections.Configs,
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "ComponentCode",
                            Value = code,
                            Condition = AttributeCondition.Equals,
                            CaseSensitive = false,
                        },
                        new DatabaseQuerySearchItem
                        {
                            Name = "Key",
                            Value = key,
                            Condition = AttributeCondition.Equals,
                            CaseSensitive = false,
                        }
                    }
                }
            };
            Console.WriteLine($"[ConfigStore] Persist delete {code}.{key}…");
            var deleteResult = await dispatcher.RunAction(caller, deleteReq).ConfigureAwait(false);
            Console.WriteLine($"[ConfigStore] Persist delete done success={deleteResult.Success} code={deleteResult.ErrorCode}");
            if (!deleteResult.Success)
            {
                throw new InvalidOperationException(
                    $"Failed to clear config {code}.{key}: {deleteResult.ErrorCode} {deleteResult.Message} {deleteResult.AdditionalErrorInformation}"
                );
            }
        }

        // If this insert fails after a successful delete, the exception propagates and the
        // collection holds no row for this code and key.
        var action = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = CorePersistenceCollections.Configs,
                UserId = Guid.Empty,
                Data = new Dictionary<string, object>
                {
                    ["ComponentCode"] = code,
                    ["Key"] = key,
                    ["Value"] = serialized,
                }
            }
        };

        Console.WriteLine($"[ConfigStore] Persist insert {code}.{key}…");
        var result = await dispatcher.RunAction(caller, action).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"Failed to save config {code}.{key}: {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}"
            );
        }
        Console.WriteLine($"[ConfigStore] Persist insert {code}.{key} ok");
    }

    /// <summary>
    /// A missing entry or a null value gives null; any other value is turned into text with
    /// ToString.
    /// </summary>
    private static string? ReadString(Dictionary<string, object> row, string key)
    {
        if (!row.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        return value.ToString();
    }

    /// <summary>
    /// Turns a value into the text stored in the Value column, for example null to "", true to
    /// "true", 2.5 to "2.5" in the invariant culture, a string unchanged, and any other object to
    /// JSON text.
    /// </summary>
    private static string SerializeValue(object value)
    {
        var normalized = NormalizeJsonElement(value);
        return normalized switch
        {
            null => string.Empty,
            string s => s,
            bool b => b ? "true" : "false",
            byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal =>
                Convert.ToString(normalized, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            _ => System.Text.Json.JsonSerializer.Serialize(normalized),
        };
    }

    /// <summary>
    /// Tries JSON only when the trimmed text starts like a JSON value; otherwise the text is
    /// returned as it is. For example "hello" stays "hello", "12abc" fails to parse and stays
    /// "12abc", "null" becomes an empty string, and "{\"a\":1}" comes back as its raw JSON text.
    /// </summary>
    private static object DeserializeValue(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var trimmed = raw.Trim();
        var shouldTryJson =
            trimmed.Length > 0
            && (trimmed[0] is '"' or '{' or '['
                || trimmed == "true"
                || trimmed == "false"
                || trimmed == "null"
                || char.IsDigit(trimmed[0])
                || trimmed[0] == '-');
        if (shouldTryJson)
        {
            try
            {
                // Deserialize<object> produces a JsonElement, which NormalizeJsonElement then
                // turns into a plain .NET value.
                var parsed = System.Text.Json.JsonSerializer.Deserialize<object>(raw);
                return NormalizeJsonElement(parsed) ?? string.Empty;
            }
            catch
            {
                // Fall back to raw string value.
            }
        }

        // The untrimmed original text is returned, with any surrounding whitespace kept.
        return raw;
    }

    /// <summary>
    /// Converts a JsonElement into a plain value and passes any other value through unchanged.
    /// Whole numbers become long (5 gives 5L); other numbers become double (2.5 gives 2.5d).
    /// Objects and arrays become their raw JSON text.
    /// </summary>
    private static object? NormalizeJsonElement(object? value)
    {
        if (value is not System.Text.Json.JsonElement element)
        {
            return value;
        }

        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => element.GetString(),
            System.Text.Json.JsonValueKind.Number => element.TryGetInt64(out var longValue)
                ? longValue
                : element.TryGetDouble(out var doubleValue)
                    ? doubleValue
                    : element.GetRawText(),
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Null => null,
            _ => element.GetRawText(),
        };
    }
}
