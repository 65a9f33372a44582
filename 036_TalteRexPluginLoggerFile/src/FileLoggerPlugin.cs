/*
 * Appends log entries at or above a configured level to time-bucketed files in the "logs" storage
 * area, and serves admin actions to list, read, filter and delete those files. Log reads the level
 * and rolling interval from stored config on every call, appends a formatted block to the current
 * bucket's file, then records that file name in a manifest.json kept beside the logs. GetLogFiles
 * works from that manifest, while GetLogFileContent and DeleteLogFile accept only names that pass
 * IsValidLogFileName. SaveConfiguration writes the level and interval, with defaults, that Log and
 * GetRollingFileName later read back.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Logger;
using TalteRex.Plugin.Logger.File.Extensions;
using TalteRex.Plugin.Logger.File.Models;

namespace TalteRex.Plugin.Logger.File;

public class FileLoggerPlugin(IComponentContext? componentContext) : TalteRexPluginBase, ILoggerProviderPlugin
{
    /// <summary>
    /// A null context throws at construction, because every config and storage call below goes
    /// through this field.
    /// </summary>
    private readonly IComponentContext _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in FileLoggerPlugin");

    public override string GetCode()
    {
        return "OBROVIK_PLUGIN_LOGGER_FILE";
    }

    public override string GetProvider()
    {
        return "OBROVIK_PROVIDER_LOGGER";
    }

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public override Task<APIResult> TestConfiguration(Dictionary<string, object>? configs)
    {
        try
        {
            // Null configs become an empty dictionary, so every key lookup misses and the
            // blank-value paths apply.
            configs ??= [];

            var defaultLogLevelKey = OBROVIKConfiguration.Get()
                .Plugin()
                .FileLogger()
                .DefaultLogLevel;

            var defaultLogLevel = configs
                .GetValueOrDefault(defaultLogLevelKey)?
                .ToString()?
                .Trim();

            // A missing or blank level passes validation, matching SaveConfiguration, which
            // substitutes "error" in that case.
            if (string.IsNullOrWhiteSpace(defaultLogLevel))
            {
                defaultLogLevel = "error";
            }

            // The check ignores case and runs on the trimmed value, so " Warning " and "WARNING"
            // both pass.
            var validLevels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "trace",
                "debug",
                "information",
                "warning",
                "error",
                "critical"
            };

            if (!validLevels.Contains(defaultLogLevel))
            {
                return Task.FromResult(ErrorCodes.Get()
                    .Core()
                    .INVALID_CONFIGURATION.GetAPIResult($"Invalid log level: {defaultLogLevel}"));
            }

            var rollingIntervalKey = OBROVIKConfiguration.Get()
                .Plugin()
                .FileLogger()
                .RollingInterval;

            var rollingInterval = configs
                .GetValueOrDefault(rollingIntervalKey)?
                .ToString()?
                .Trim();

            var validIntervals = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "hourly",
                "daily",
                "weekly",
                "monthly"
            };

            // A blank interval passes, and only a non-blank value outside the four names fails.
            // For example, "yearly" returns INVALID_CONFIGURATION with the message "Invalid
            // rolling interval: yearly".
            if (!string.IsNullOrWhiteSpace(rollingInterval) && !validIntervals.Contains(rollingInterval))
            {
                return Task.FromResult(ErrorCodes.Get()
                    .Core()
                    .INVALID_CONFIGURATION.GetAPIResult($"Invalid rolling interval: {rollingInterval}"));
            }
            return Task.FromResult(SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult());
        }
        catch (Exception e)
        {
            // Any exception is written to the console and reported as an invalid configuration
            // with no message.
            Console.WriteLine($"[Error] {e}");
            return Task.FromResult(ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult());
        }
    }

    /// <summary>
    /// This does not call TestConfiguration. Values are stored untrimmed as given, and only blank
    /// values are replaced by the defaults "error" and "weekly". With no try block, a failing
    /// SetConfig propagates to the caller.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object>? configs)
    {
        configs ??= [];

        var defaultLogLevelKey = OBROVIKConfiguration.Get()
            .Plugin()
            .FileLogger()
            .DefaultLogLevel;

        var defaultLogLevelValue = configs.GetValueOrDefault(defaultLogLevelKey)?.ToString();
        // Each SetConfig call is blocked on synchronously, so the level is stored before the
        // interval and both are stored before success is returned.
        _componentContext.Config
            .SetConfig(GetCode(), defaultLogLevelKey, string.IsNullOrWhiteSpace(defaultLogLevelValue) ? "error" : defaultLogLevelValue)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        var rollingIntervalKey = OBROVIKConfiguration.Get()
            .Plugin()
            .FileLogger()
            .RollingInterval;

        var rollingIntervalValue = configs.GetValueOrDefault(rollingIntervalKey)?.ToString();
        _componentContext.Config
            .SetConfig(GetCode(), rollingIntervalKey, string.IsNullOrWhiteSpace(rollingIntervalValue) ? "weekly" : rollingIntervalValue)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        return SuccessCodes.Get()
            .Core()
            .CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public override Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
    {
        try
        {
            return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult());
        }
        catch (Exception e)
        {
            return Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message));
        }
    }

    public override Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult());
        }
        catch (Exception e)
        {
            return Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + e.Message));
        }
    }

    /// <summary>
    /// Always reports SUCCESSFULLY_LOGGED, whether the entry was written, filtered out by level, or
    /// failed.
    /// </summary>
    public async Task<APIResult> Log(LogEntryModel entry)
    {
        try
        {
            var configuredLevel = await _componentContext.Config.GetConfig(GetCode(),
                OBROVIKConfiguration.Get().Plugin().FileLogger().DefaultLogLevel).ConfigureAwait(false);

            // Parsing ignores case. A missing or unparseable value falls back to Debug rather than
            // the "error" default that SaveConfiguration writes; for example, a stored "Warning"
            // parses, while "verbose" gives Debug.
            var currentLevel = Enum.TryParse<DorravelLogLevel>(configuredLevel?.ToString(),
                true, out var parsed) ? parsed : DorravelLogLevel.Debug;

            // Levels compare by their enum values, so an entry is written only when its level is
            // at least the configured one.
            if (entry.Level >= currentLevel)
            {
                var configuredInterval = await _componentContext.Config.GetConfig(GetCode(),
                    OBROVIKConfiguration.Get().Plugin().FileLogger().RollingInterval).ConfigureAwait(false);

                // The interval may be null here. GetRollingFileName maps null, and any unknown
                // value, to the daily file name.
                var fileName = GetRollingFileName(configuredInterval?.ToString()!);
                // Each entry becomes a block: a leading blank line, then a header with millisecond
                // timestamp, level and category, then a Message line. Next comes an Exception
                // line, or an empty line when there is none, and finally a dashed separator.
                var logLine = $"""

                                               [{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{entry.Level}] [{entry.Category}]
                                               Message: {entry.Message}
                                               {(string.IsNullOrEmpty(entry.Exception) ? "" : $"Exception: {entry.Exception}")}
                                               ---------------------------------------------------------------
                                               
                               """;

                var bytes = Encoding.UTF8.GetBytes(logLine);
                // Append mode makes all entries in the same time bucket accumulate in one file.
                await _componentContext.Storage
                    .SaveFileInStorage("logs", fileName, bytes, FileWriteMode.Append);

                // Runs after every write. It reads the manifest each time but rewrites it only
                // when the file name is new.
                await UpdateManifestAsync(fileName);
            }

            return SuccessCodes.Get()
                .Logger()
                .SUCCESSFULLY_LOGGED.GetAPIResult();
        }
        catch (Exception)
        {
            // Swallow — plugin failures must not affect the calling process
            return SuccessCodes.Get()
                .Logger()
                .SUCCESSFULLY_LOGGED.GetAPIResult();
        }
    }

    public async Task<APIResult> GetLogFiles(object? obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<GetFileLogsModel>(obj);
            var filterText = request?.FilterText;
            var manifest = await ReadManifestAsync();
            var files = new List<Dictionary<string, object?>>();
            // Ordinal descending order puts later buckets first within one naming pattern, because
            // the date digits are zero-padded.
            foreach (var fileName in manifest.OrderByDescending(f => f, StringComparer.Ordinal))
            {
                // A case-insensitive substring match on the file name; a blank filter keeps every
                // entry.
                if (!string.IsNullOrWhiteSpace(filterText) &&
                    fileName.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Size is found by reading each whole file, and a file that reads back as null
                // counts as 0.
                var bytes = await _componentContext.Storage
                    .ReadFileFromStorage(GetCode(), "logs", fileName);

                files.Add(new Dictionary<string, object?>
                {
                    ["FileName"] = fileName,
                    ["Size"] = bytes?.Length ?? 0
                });
            }

            // An empty manifest and a filter that matches nothing both return DATA_NOT_FOUND
            // rather than an empty list.
            if (files.Count == 0)
            {
                return ErrorCodes.Get().FileLogger().DATA_NOT_FOUND.GetAPIResult();
            }

            return SuccessCodes.Get().FileLogger().DATA_LOADED_SUCCESSFULLY.GetAPIResult(files);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public async Task<APIResult> GetLogFileContent(object? obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<GetFileLogContentModel>(obj);
            // A null request or null name yields an empty string, which fails the check below.
            var fileName = request?.FileName?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(fileName) || !IsValidLogFileName(fileName))
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult("Invalid file name.");
            }

            var bytes = await _componentContext.Storage
                .ReadFileFromStorage(GetCode(), "logs", fileName);

            // An empty file is reported the same way as a missing one.
            if (bytes == null || bytes.Length == 0)
            {
                return ErrorCodes.Get().FileLogger().DATA_NOT_FOUND.GetAPIResult();
            }

            var content = Encoding.UTF8.GetString(bytes);

            // Filtering keeps individual matching lines, so a header line and its Message line
            // survive only if each contains the text.
            if (!string.IsNullOrWhiteSpace(request?.FilterText))
            {
                content = FilterLogContent(content, request.FilterText);
            }

            var result = new Dictionary<string, object?>
            {
                ["FileName"] = fileName,
                ["Content"] = content
            };

            return SuccessCodes.Get().FileLogger().DATA_LOADED_SUCCESSFULLY.GetAPIResult(result);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public async Task<APIResult> DeleteLogFile(object? obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<DeleteFileLogModel>(obj);
            var fileName = request?.FileName?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(fileName) || !IsValidLogFileName(fileName))
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult("Invalid file name.");
            }

            // The file is deleted first. If storage reports nothing deleted, the method returns
            // before touching the manifest, so a name whose file is missing stays listed.
            var deleted = await _componentContext.Storage.DeleteFileFromStorage("logs", fileName);
            if (!deleted)
            {
                return ErrorCodes.Get().FileLogger().DATA_NOT_FOUND.GetAPIResult();
            }

            var manifest = await ReadManifestAsync();
            // All ordinal matches are removed, and the save below also deduplicates and re-sorts
            // the remaining names.
            manifest.RemoveAll(f => string.Equals(f, fileName, StringComparison.Ordinal));
            await SaveManifestAsync(manifest);

            // Success reuses the DATA_LOADED_SUCCESSFULLY code and carries no payload.
            return SuccessCodes.Get().FileLogger().DATA_LOADED_SUCCESSFULLY.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    // ─── Private Helpers ────────────────────────────────────────────

    private async Task<List<string>> ReadManifestAsync()
    {
        // The manifest is a JSON array of file names. A missing or empty file gives an empty list,
        // and a JSON null also gives an empty list.
        var bytes = await _componentContext.Storage
            .ReadFileFromStorage(GetCode(), "logs", "manifest.json");

        if (bytes == null || bytes.Length == 0)
        {
            return [];
        }

        return JsonSerializer.Deserialize<List<string>>(Encoding.UTF8.GetString(bytes)) ?? [];
    }

    private async Task SaveManifestAsync(List<string> manifest)
    {
        // Names are deduplicated ordinally and sorted ascending before serializing, so the stored
        // list never repeats a name.
        var bytes = Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(manifest.Distinct(StringComparer.Ordinal).OrderBy(f => f).ToList()));
        // Overwrite replaces the whole manifest with the new list.
        await _componentContext.Storage
            .SaveFileInStorage("logs", "manifest.json", bytes, FileWriteMode.Overwrite);
    }

    private async Task UpdateManifestAsync(string fileName)
    {
        var manifest = await ReadManifestAsync();

        // The ordinal comparison means names that differ only in case count as distinct entries.
        if (!manifest.Contains(fileName, StringComparer.Ordinal))
        {
            manifest.Add(fileName);
            await SaveManifestAsync(manifest);
        }
    }

    /// <summary>
    /// Accepts only names shaped like "log_….log" that contain no ".." and no slash or backslash.
    /// As a result, manifest.json and any path with separators are always rejected.
    /// </summary>
    private static bool IsValidLogFileName(string fileName)
    {
        return fileName.StartsWith("log_", StringComparison.Ordinal) &&
               fileName.EndsWith(".log", StringComparison.Ordinal) &&
               !fileName.Contains("..", StringComparison.Ordinal) &&
               !fileName.Contains('/', StringComparison.Ordinal) &&
               !fileName.Contains('\\', StringComparison.Ordinal);
    }

    private static string FilterLogContent(string content, string filterText)
    {
        // Splitting on '\n' alone leaves any '\r' at the ends of lines, and rejoining with '\n'
        // keeps it in place.
        var lines = content.Split('\n');
        var filtered = lines.Where(line =>
            line.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0);
        return string.Join('\n', filtered);
    }

    private static string GetRollingFileName(string interval)
    {
        // A null interval becomes "daily". Other values are trimmed and lowercased, so " Hourly "
        // selects the hourly branch.
        interval = interval?.Trim().ToLowerInvariant() ?? "daily";

        return interval switch
        {
            "hourly" => $"log_{DateTime.Now:yyyyMMdd_HH}.log",
            "weekly" => $"log_{ISOWeek.GetYear(DateTime.Now):0000}W{ISOWeek.GetWeekOfYear(DateTime.Now):00}.log",
            "monthly" => $"log_{DateTime.Now:yyyyMM}.log",
            _ => $"log_{DateTime.Now:yyyyMMdd}.log" // daily (default)
        };
    }
}
