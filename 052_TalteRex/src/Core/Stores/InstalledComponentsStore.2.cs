/*
 * Keeps one row per installed component in the OBROVIK_CORE_INSTALLED_COMPONENTS collection.
 * Writes go through the core action dispatcher as the framework caller: Upsert deletes by code and
 * then inserts, ReplaceAll clears the collection and inserts every row at once, and Remove only
 * deletes. Reads in GetVersion skip the dispatcher and query the database provider plugin
 * directly. Every call blocks on its async work, and both write paths share the same code
 * normalization, version default and type inference before BuildRow shapes the columns.
 */
using System;
using System.Collections.Generic;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Core.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Stores;

/// <summary>
/// Persistence facade for the core installation store.
/// </summary>
internal static class InstalledComponentsStore
{
    /// <summary>
    /// Inserts or replaces one component row; code is trimmed and upper-cased, so "obrovik_app_x " and
    /// "OBROVIK_APP_X" address the same row.
    /// </summary>
    public static void Upsert(
        IServiceProvider services,
        string code,
        string version,
        string? type = null,
        string? channel = null,
        string? contentHash = null)
    {
        code = Normalize(code);
        // A blank version is stored as "unknown"; " 1.4.0 " becomes "1.4.0".
        version = string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim();
        // A blank type falls back to a prefix guess, e.g. "OBROVIK_PROVIDER_SQL" becomes "PROVIDER".
        type = string.IsNullOrWhiteSpace(type) ? InferType(code) : type.Trim();

        var dispatcher = RequireDispatcher(services);
        // Each write in this class runs under this same framework caller identity.
        var caller = new ActionCallerContext(CallerType.FRAMEWORK, "OBROVIK_CORE");

        // Replace = delete-by-code then insert.
        DeleteByComponentCode(dispatcher, caller, code);

        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_CORE_INSTALLED_COMPONENTS",
                UserId = Guid.Empty,
                Data = BuildRow(code, version, type, channel, contentHash),
            },
        };

        Console.WriteLine("[InstalledComponentsStore] Insert via Database provider: " + code + "@" + version);
        // GetAwaiter().GetResult() blocks the calling thread and rethrows any exception without
        // wrapping it in an AggregateException.
        var result = dispatcher.RunAction(caller, request).GetAwaiter().GetResult();
        // When the insert fails after the delete succeeded, the exception is thrown with the
        // component's old row already gone.
        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"Failed to save installed component {code}@{version}: {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        }

        Console.WriteLine("[InstalledComponentsStore] Insert " + code + " ok");
    }

    /// <summary>Replaces the whole installation store with one multi-row insert.</summary>
    public static void ReplaceAll(IServiceProvider services, IReadOnlyList<(string Code, string Version, string? Type, string? Channel, string? ContentHash)> entries)
    {
        // Null or empty input returns before the clear, so the existing rows stay in place.
        if (entries is null || entries.Count == 0)
        {
            Console.WriteLine("[InstalledComponentsStore] ReplaceAll skipped — no rows.");
            return;
        }

        var dispatcher = RequireDispatcher(services);
        var caller = new ActionCallerContext(CallerType.FRAMEWORK, "OBROVIK_CORE");
        // Clears every row before inserting; a clear failure throws, so no rows are added beside
        // old ones.
        ClearCollection(dispatcher, caller, "OBROVIK_CORE_INSTALLED_COMPONENTS");

        var rows = new List<Dictionary<string, object>>(entries.Count);
        foreach (var entry in entries)
        {
            // Entries are not merged: "app_x" and "APP_X " both become APP_X and produce two rows,
            // after which GetVersion returns whichever non-blank version the query lists first.
            var code = Normalize(entry.Code);
            var version = string.IsNullOrWhiteSpace(entry.Version) ? "unknown" : entry.Version.Trim();
            var type = string.IsNullOrWhiteSpace(entry.Type) ? InferType(code) : entry.Type!.Trim();
            rows.Add(BuildRow(code, version, type, entry.Channel, entry.ContentHash));
        }

        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertMultipleRecords,
            Data = new InsertMutipleRecordsModel
            {
                Collection = "OBROVIK_CORE_INSTALLED_COMPONENTS",
                UserId = Guid.Empty,
                Data = rows,
            },
        };

        Console.WriteLine($"[InstalledComponentsStore] InsertMultiple via Database provider: {rows.Count} row(s)");
        // If this single insert fails after the clear, the collection is left empty and the
        // exception is thrown.
        var result = dispatcher.RunAction(caller, request).GetAwaiter().GetResult();
        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"Failed to save installed components ({rows.Count}): {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        }

        Console.WriteLine($"[InstalledComponentsStore] InsertMultiple ok ({rows.Count})");
    }

    /// <summary>
    /// Removes without checking that a row exists; delete failures are only logged, so this returns
    /// normally either way.
    /// </summary>
    public static void Remove(IServiceProvider services, string code)
    {
        code = Normalize(code);
        var dispatcher = RequireDispatcher(services);
        var caller = new ActionCallerContext(CallerType.FRAMEWORK, "OBROVIK_CORE");
        DeleteByComponentCode(dispatcher, caller, code);
    }

    /// <summary>
    /// Returns null when no database plugin can be resolved, when no row matches, or when every
    /// matching row has a blank version.
    /// </summary>
    public static string? GetVersion(IServiceProvider services, string code)
    {
        code = Normalize(code);
        var plugin = TryGetPlugin(services);
        if (plugin is null)
        {
            return null;
        }

        var schema = SystemSchema(plugin);
        var designer = QueryDesigner.CreateDesigner(
            schema,
            DatabaseQueryAction.Select,
            "OBROVIK_CORE_INSTALLED_COMPONENTS");
        // The case-insensitive match also finds rows that were not stored upper-cased.
        designer.WhereEquals("ComponentCode", code, caseSensitive: false);

        // A null result from the query is treated as no rows.
        var rows = plugin.BuildAndQueryDictionaryAsync(designer).GetAwaiter().GetResult() ?? [];
        return rows
            .Select(row => ReadString(row, "ResolvedVersion"))
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Null channel and hash are stored as empty strings, while type is stored as passed; both
    /// callers have already filled it in.
    /// </summary>
    private static Dictionary<string, object> BuildRow(string code, string version, string? type, string? channel, string? contentHash) =>
        new()
        {
            ["ComponentCode"] = code,
            ["ComponentType"] = type,
            ["ResolvedVersion"] = version,
            ["Channel"] = channel ?? string.Empty,
            ["ContentHash"] = contentHash ?? string.Empty,
        };

    /// <summary>
    /// Matches on the code alone and case-insensitively; a failure is logged but not thrown, so
    /// Upsert still goes on to insert.
    /// </summary>
    private static void DeleteByComponentCode(ICoreActionDispatcher dispatcher, ActionCallerContext caller, string code)
    {
        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
            Data = new DeleteRecordsByConditionsModel
            {
                Collection = "OBROVIK_CORE_INSTALLED_COMPONENTS",
                Parameters =
                [
                    new DatabaseQuerySearchItem
                    {
                        Name = "ComponentCode",
                        Value = code,
                        Condition = AttributeCondition.EQUALS,
                        CaseSensitive = false,
                    },
                ],
            },
        };

        var result = dispatcher.RunAction(caller, request).GetAwaiter().GetResult();
        if (!result.Success)
        {
            // Delete is best-effort: a missing row is fine, but surface other failures.
            Console.WriteLine($"[InstalledComponentsStore] Delete {code}: {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        }
    }

    /// <summary>Deletes every row in a collection (full-snapshot reseed).</summary>
    private static void ClearCollection(ICoreActionDispatcher dispatcher, ActionCallerContext caller, string collection)
    {
        // The delete carries no conditions. Unlike DeleteByComponentCode, a failure here both logs
        // and throws, which is what stops ReplaceAll before its insert.
        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
            Data = new DeleteRecordsByConditionsModel
            {
                Collection = collection,
                Parameters = [],
            },
        };

        var result = dispatcher.RunAction(caller, request).GetAwaiter().GetResult();
        if (!result.Success)
        {
            Console.WriteLine($"[InstalledComponentsStore] Clear {collection}: {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
            throw new InvalidOperationException(
                $"Failed to clear {collection}: {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        }
    }

    /// <summary>
    /// Throws when the provider is null or has no dispatcher registered, so writes fail loudly
    /// where GetVersion would return null.
    /// </summary>
    private static ICoreActionDispatcher RequireDispatcher(IServiceProvider? services)
    {
        var dispatcher = services?.GetService<ICoreActionDispatcher>();
        if (dispatcher is null)
        {
            throw new InvalidOperationException("Core action dispatcher is not available to manage installed components.");
        }

        return dispatcher;
    }

    private static IDatabaseProviderPlugin? TryGetPlugin(IServiceProvider? services)
    {
        if (services is null)
        {
            return null;
        }

        // Any exception during resolution is swallowed and reported as no plugin.
        try
        {
            // A direct IDatabaseProviderPlugin registration wins; otherwise the first registered
            // plugin that implements it is used.
            return services.GetService<IDatabaseProviderPlugin>()
                ?? services.GetServices<ITalteRexPlugin>().OfType<IDatabaseProviderPlugin>().FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The plugin's system schema is the schema the select query is built against.
    /// </summary>
    private static string SystemSchema(IDatabaseProviderPlugin plugin) =>
        plugin.DatabaseConstants.GetSystemSchema();

    /// <summary>
    /// A missing key or a null value gives null; any other value is turned into text with ToString.
    /// </summary>
    private static string? ReadString(Dictionary<string, object> row, string key) =>
        row.TryGetValue(key, out var value) ? value?.ToString() : null;

    /// <summary>
    /// A null code throws on Trim; " obrovik_plugin_y " becomes "OBROVIK_PLUGIN_Y".
    /// </summary>
    private static string Normalize(string code) => code.Trim().ToUpperInvariant();

    /// <summary>
    /// The exact core code is checked before the prefixes; the prefix tests ignore case, although
    /// callers pass normalized codes.
    /// </summary>
    private static string InferType(string code)
    {
        if (code.Equals("OBROVIK_CORE", StringComparison.OrdinalIgnoreCase))
        {
            return "CORE";
        }
        if (code.StartsWith("OBROVIK_PROVIDER_", StringComparison.OrdinalIgnoreCase))
        {
            return "PROVIDER";
        }
        if (code.StartsWith("OBROVIK_PLUGIN_", StringComparison.OrdinalIgnoreCase))
        {
            return "PLUGIN";
        }
        if (code.StartsWith("OBROVIK_APP_", StringComparison.OrdinalIgnoreCase))
        {
            return "APP";
        }

        // Codes with no known prefix, such as "MY_TOOL", are typed as PLUGIN.
        return "PLUGIN";
    }
}
