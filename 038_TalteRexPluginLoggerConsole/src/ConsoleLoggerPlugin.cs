/*
 * Validates, stores and applies a minimum log level for console output. TestConfiguration checks a
 * candidate value against a fixed set of level names. SaveConfiguration persists the value under
 * the plugin's code through the injected component context. Log reads that value back on every
 * call to decide whether an entry is printed. The context is the only state these methods share.
 */
using System.Runtime.CompilerServices;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Logger;
using TalteRex.Plugin.Logger.Console.Extensions;

namespace TalteRex.Plugin.Logger.Console
{
    public class ConsoleLoggerPlugin(IComponentContext componentContext) : TalteRexPluginBase, Abstractions.Providers.Logger.ILoggerProviderPlugin
    {
        /// <summary>
        /// Rejects a missing context at construction, so later Config calls never meet null.
        /// </summary>
        private readonly IComponentContext _componentContext =
            componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in ConsoleLoggerPlugin");

        public override string GetCode()
        {
            // SaveConfiguration and Log both pass this code to the config store, so it also scopes
            // the saved level.
            return "OBROVIK_PLUGIN_LOGGER_CONSOLE";
        }

        public override string GetProvider()
        {
            return "OBROVIK_PROVIDER_LOGGER";
        }

        public override void Load()
        {
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
        {
            try
            {
                // A null dictionary is treated as empty, which then validates as success.
                configs ??= [];

                var configKey = OBROVIKConfiguration.Get().Plugin().ConsoleLogger().DefaultLogLevel;
                // A missing key, a null value or whitespace all end up null or blank; for example
                // "  Warning " becomes "Warning".
                var value = configs.GetValueOrDefault(configKey)?.ToString()?.Trim();

                // A blank level is accepted because SaveConfiguration substitutes "debug" for it.
                if (string.IsNullOrWhiteSpace(value))
                {
                    return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
                }

                // The set ignores case, so "WARNING" passes as well as "warning".
                var valid = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "trace", "debug", "information", "warning", "error", "critical"
                };

                if (!valid.Contains(value))
                {
                    return ErrorCodes.Get().Core().INVALID_CONFIGURATION
                        .GetAPIResult("Invalid log level: " + value);
                }

                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Any unexpected failure is printed and reported as invalid configuration rather
                // than thrown.
                System.Console.WriteLine($"[Error] {ex}");
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult();
            }
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            configs ??= [];

            var key = OBROVIKConfiguration.Get().Plugin().ConsoleLogger().DefaultLogLevel;
            var raw = configs.GetValueOrDefault(key)?.ToString();
            // Unlike TestConfiguration, this stores the value untrimmed and replaces only a blank
            // one with "debug".
            var value = string.IsNullOrWhiteSpace(raw) ? "debug" : raw;

            // The method is synchronous, so it blocks on the async store and returns only after
            // the write completes.
            _componentContext.Config.SetConfig(GetCode(), key, value!)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user)
        {
            try
            {
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> Log(LogEntryModel entry)
        {
            // The level is re-read on every entry, so a newly saved level applies from the next
            // call.
            var levelConfigValue = (await _componentContext.Config.GetConfig(
                GetCode(),
                OBROVIKConfiguration.Get().Plugin().ConsoleLogger().DefaultLogLevel)
                .ConfigureAwait(false))?.ToString();

            // Parsing ignores case; a missing or unparseable value falls back to Information, not
            // to the "debug" used when saving.
            var minLevel = Enum.TryParse<DorravelLogLevel>(levelConfigValue, true, out var parsed)
                ? parsed
                : DorravelLogLevel.Information;

            // Entries below the minimum are skipped, yet the method still returns the logged
            // result.
            if (entry.Level >= minLevel)
            {
                System.Console.WriteLine($"[{entry.Timestamp:O}] {entry.Level} {entry.Category}: {entry.Message}");
                if (!string.IsNullOrEmpty(entry.Exception))
                {
                    // Exception text is printed on its own line after the entry.
                    System.Console.WriteLine($"[Core] Exception: {entry.Exception}");
                }
            }

            return SuccessCodes.Get().Logger().SUCCESSFULLY_LOGGED.GetAPIResult();
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }
    }
}
