/*
 * Keeps a map of component code to the version an update started from, stored as JSON under one
 * key of the OBROVIK_CORE config. AddAsync and RemoveAsync read, change and write back the whole
 * map while holding a process-wide single-slot semaphore, so concurrent changes within the process
 * do not overwrite each other's entries.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Stores;

/// <summary>
/// Tracks components whose update scripts are still pending. Persisted through the
/// OBROVIK_CORE config as a JSON dictionary of componentCode → versionFrom.
/// </summary>
internal static class PendingUpdateScriptsStore
{
    private const string Key = "OBROVIK_PENDING_UPDATE_SCRIPTS";

    public static async Task AddAsync(IComponentConfigContext? config, string code, string fromVersion)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var map = await ReadOrThrowAsync(config).ConfigureAwait(false);
            // TryAdd keeps the first recorded version: adding abc from 1.0 and later from 1.2
            // leaves ABC → 1.0.
            map.TryAdd(code.Trim().ToUpperInvariant(), fromVersion);
            await config!.SetConfig("OBROVIK_CORE", Key, JsonSerializer.Serialize(map)).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task RemoveAsync(IComponentConfigContext? config, string code)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var map = await ReadAsync(config).ConfigureAwait(false);
            // The config is written back only when the code was present.
            if (map.Remove(code.Trim().ToUpperInvariant()))
            {
                await config!.SetConfig("OBROVIK_CORE", Key, JsonSerializer.Serialize(map)).ConfigureAwait(false);
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Keys match case-insensitively; an unset or blank value, or any exception while reading or
    /// parsing, yields an empty map.
    /// </summary>
    public static async Task<Dictionary<string, string>> ReadAsync(IComponentConfigContext? config)
    {
        try
        {
            return await ReadOrThrowAsync(config).ConfigureAwait(false);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static async Task<Dictionary<string, string>> ReadOrThrowAsync(IComponentConfigContext? config)
    {
        var raw = (await config!.GetConfig("OBROVIK_CORE", Key).ConfigureAwait(false))?.ToString();
        return string.IsNullOrWhiteSpace(raw)
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(
                JsonSerializer.Deserialize<Dictionary<string, string>>(raw) ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase);
    }

    private static readonly SemaphoreSlim Gate = new(1, 1);
}
