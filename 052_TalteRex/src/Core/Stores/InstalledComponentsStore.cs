/*
 * Keeps the installed-components collection in step with what is installed, one row per normalized
 * component code holding type, resolved version, channel and content hash. Writes go through the
 * core action dispatcher as System caller OBROVIK_CORE and block until the database action
 * finishes; Upsert deletes any row with the code before inserting, and ReplaceAll clears the
 * collection before a batch insert. Both then ensure an actor exists for each written code through
 * ActorsStore. GetVersion skips the dispatcher and queries the database provider plugin directly,
 * returning null when none is found.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Core.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Stores;

/// <summary>
/// CRUD records of installed components, persisted through the Database provider
/// (OBROVIK_CORE_INSTALLED_COMPONENTS).
/// </summary>
internal static class InstalledComponentsStore
{
    /// <summary>
    /// Normalizes inputs before writing: code trimmed and upper-cased, blank version stored as
    /// "unknown", blank type inferred from the code; for example " obrovik_provider_x " with an
    /// empty version gives OBROVIK_PROVIDER_X, unknown, PROVIDER.
    /// </summary>
    public static void Upsert(IServiceProvider? services, string code, string version, string? type = null, string? channel = null, string? contentHash = null)
    {
        code = Normalize(code);
        version = string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim();
        type = string.IsNullOrWhiteSpace(type) ? InferType(code) : type.Trim();

        var dispatcher = RequireDispatcher(services);
        var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");
        // Deleting first keeps at most one row per code; a failed delete throws, and the
        // insert is then skipped.
        DeleteByComponentCode(dispatcher, caller, code);

        var record = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = CorePersistenceCollections.InstalledComponents,
                UserId = Guid.Empty,
                Data = BuildRow(code, version, type, channel, contentHash)
            }
        };

        Console.WriteLine($"[InstalledComponentsStore] Insert via Database provider: {code}@{version}");
        // Blocks on the dispatcher; a failed insert throws, and the actor step below is then
        // skipped.
        var result = dispatcher.RunAction(caller, record).GetAwaiter().GetResult();
        if (!result.Success)
        {
            throw new InvalidOperationException($"Failed to save installed component {code}@{version}: {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        }
        Console.WriteLine($"[InstalledComponentsStore] Insert {code} ok");
        // Runs only after a successful insert.
        ActorsStore.EnsureComponentActor(services, code);
    }

    /// <summary>Replaces all installed component rows in one batch.</summary>
    public static void ReplaceAll(IServiceProvider? services, IReadOnlyList<(string Code, string Version, string Type, string? Channel, string? ContentHash)> entries)
    {
        // A null or empty list is a no-op, so existing rows are kept rather than cleared.
        if (entries is null || entries.Count == 0)
        {
            Console.WriteLine("[InstalledComponentsStore] ReplaceAll skipped — no rows.");
            return;
        }

        var dispatcher = RequireDispatcher(services);
        var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");
        // Cleared before the rows are built; a failed clear throws, like a failed delete.
        ClearCollection(dispatcher, caller, CorePersistenceCollections.InstalledComponents);

        var rows = new List<Dictionary<string, object?>>(entries.Count);
        foreach (var (code, version, type, channel, contentHash) in entries)
        {
            var normalizedCode = Normalize(code);
            var normalizedVersion = string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim();
            var normalizedType = string.IsNullOrWhiteSpace(type) ? InferType(normalizedCode) : type.Trim();
            // Each entry gets the same normalization as Upsert; duplicate codes in the list are
            // not merged and become separate rows.
            rows.Add(BuildRow(normalizedCode, normalizedVersion, normalizedType, channel, contentHash));
        }

        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertMultipleRecords,
            Data = new InsertMutipleRecordsModel
            {
                Collection = CorePersistenceCollections.InstalledComponents,
                UserId = Guid.Empty,
                Data = rows
            }
        };

        Console.WriteLine($"[InstalledComponentsStore] InsertMultiple via Database provider: {rows.Count} row(s)");
        var result = dispatcher.RunAction(caller, request).GetAwaiter().GetResult();
        if (!result.Success)
        {
            throw new InvalidOperationException($"Failed to save installed components ({rows.Count}): {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        }
        Console.WriteLine($"[InstalledComponentsStore] InsertMultiple ok ({rows.Count})");

        // Actors are ensured from the built rows, so they receive the normalized codes.
        foreach (var row in rows)
        {
            if (row.TryGetValue("ComponentCode", out var raw) && raw is not null)
            {
                ActorsStore.EnsureComponentActor(services, raw.ToString() ?? "");
            }
        }
    }

    /// <summary>
    /// Only deletes rows; unlike the write paths it does not touch actors, and a failed delete
    /// throws.
    /// </summary>
    public static void Remove(IServiceProvider? services, string code)
    {
        code = Normalize(code);
        var dispatcher = RequireDispatcher(services);
        var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");
        DeleteByComponentCode(dispatcher, caller, code);
    }

    /// <summary>
    /// Returns the first non-blank ResolvedVersion among rows whose code matches
    /// case-insensitively, or null when no database plugin is found or no row has a version.
    /// </summary>
    public static string? GetVersion(IServiceProvider? services, string code)
    {
        code = Normalize(code);
        var plugin = TryGetPlugin(services);

        if (plugin is null)
        {
            return null;
        }

        var schema = SystemSchema(plugin);
        var design = QueryDesigner.CreateDesigner(schema, DatabaseQueryAction.GetMultipleRecords, CorePersistenceCollections.InstalledComponents);
        // Case-insensitive matching mirrors the delete condition used by the write paths.
        design.WhereEquals(nameof(CoreDefinitions.ComponentCode), code, caseSensitive: false);

        var rows = plugin.BuildAndQueryDictionaryAsync(design, 0).GetAwaiter().GetResult()
                   ?? Enumerable.Empty<Dictionary<string, object?>>();
        return rows
            .Select(row => ReadString(row, nameof(CoreDefinitions.ResolvedVersion)))
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Column names come from CoreDefinitions property names; a null channel or content hash is
    /// stored as an empty string.
    /// </summary>
    private static Dictionary<string, object?> BuildRow(
        string code,
        string version,
        string type,
        string? channel,
        string? contentHash)
    {
        return new Dictionary<string, object?>
        {
            [nameof(CoreDefinitions.ComponentCode)] = code,
            [nameof(CoreDefinitions.ComponentType)] = type,
            [nameof(CoreDefinitions.ResolvedVersion)] = version,
            [nameof(CoreDefinitions.Channel)] = channel ?? "",
            [nameof(CoreDefinitions.ContentHash)] = contentHash ?? ""
        };
    }

    private static void DeleteByComponentCode(ICoreActionDispatcher dispatcher, ActionCallerContext caller, string code)
    {
        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
            Data = new DeleteRecordsByConditionsModel
            {
                Collection = CorePersistenceCollections.InstalledComponents,
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new()
                    {
                        Name = nameof(CoreDefinitions.ComponentCode),
                        Value = code,
                        Condition = AttributeCondition.Equal,
                        CaseSensitive = false
                    }
                }
            }
        };
        var result = dispatcher.RunAction(caller, request).GetAwaiter().GetResult();
        if (!result.Success)
        {
            throw new InvalidOperationException($"[InstalledComponentsStore] Delete {code}: {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        }
    }

    /// <summary>
    /// Sends the delete action with an empty condition list, which is how this store asks to clear
    /// the whole collection.
    /// </summary>
    private static void ClearCollection(ICoreActionDispatcher dispatcher, ActionCallerContext caller, string collection)
    {
        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
            Data = new DeleteRecordsByConditionsModel
            {
                Collection = collection,
                Parameters = new List<DatabaseQuerySearchItem>()
            }
        };
        var result = dispatcher.RunAction(caller, request).GetAwaiter().GetResult();
        if (!result.Success)
        {
            throw new InvalidOperationException($"[InstalledComponentsStore] Clear {collection}: {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        }
    }

    /// <summary>
    /// Every write path needs the dispatcher and throws when it or the service provider is missing,
    /// whereas GetVersion falls back to null.
    /// </summary>
    private static ICoreActionDispatcher RequireDispatcher(IServiceProvider? services)
    {
        var dispatcher = services?.GetService(typeof(ICoreActionDispatcher)) as ICoreActionDispatcher;
        if (dispatcher is null)
        {
            throw new InvalidOperationException("Core action dispatcher is not available to manage installed components.");
        }

        return dispatcher;
    }

    /// <summary>
    /// Prefers a direct IDatabaseProviderPlugin registration, then the first registered
    /// ITalteRexPlugin implementing it; any resolution exception gives null.
    /// </summary>
    private static IDatabaseProviderPlugin? TryGetPlugin(IServiceProvider? services)
    {
        if (services is null) return null;
        try
        {
            return services.GetService(typeof(IDatabaseProviderPlugin)) as IDatabaseProviderPlugin
                ?? services.GetServices(typeof(Abstractions.Core.ITalteRexPlugin))
                    .OfType<IDatabaseProviderPlugin>()
                    .FirstOrDefault();
        }
        catch { return null; }
    }

    private static string SystemSchema(IDatabaseProviderPlugin plugin)
    {
        return plugin.DatabaseConstants.GetSystemSchema();
    }

    private static string? ReadString(Dictionary<string, object?> row, string key)
    {
        return row.TryGetValue(key, out var value) && value is not null ? value.ToString() : null;
    }

    private static string Normalize(string code) => code.Trim().ToUpperInvariant();

    /// <summary>
    /// Checks in order: exactly OBROVIK_CORE is CORE, then the prefixes OBROVIK_PROVIDER_,
    /// OBROVIK_PLUGIN_ and OBROVIK_APP_; any other code falls back to PLUGIN.
    /// </summary>
    private static string InferType(string code) =>
        code.Equals("OBROVIK_CORE", StringComparison.OrdinalIgnoreCase) ? "CORE" :
        code.StartsWith("OBROVIK_PROVIDER_", StringComparison.OrdinalIgnoreCase) ? "PROVIDER" :
        code.StartsWith("OBROVIK_PLUGIN_", StringComparison.OrdinalIgnoreCase) ? "PLUGIN" :
        code.StartsWith("OBROVIK_APP_", StringComparison.OrdinalIgnoreCase) ? "APP" :
        "PLUGIN";
}
