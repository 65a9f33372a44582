/*
 * Exposes archive creation and extraction as a provider that does no archive work itself. Each
 * request object is deserialized into a request model and passed through CallPlugin to one archive
 * plugin taken from the component context. The same context supplies the plugin list that Load
 * checks to set Status, and the store that SaveConfiguration writes the default plugin code into.
 * Plugin failures come back as APIResult values, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Archive;
using Microsoft.AspNetCore.Http;
using TalteRex.Provider.Archive.Extensions;

namespace TalteRex.Provider.Archive
{
    public class ArchiveProvider : TalteRexProviderBase, IArchiveProvider
    {
        /// <summary>
        /// Sole source of plugins, the default plugin and configuration storage; the constructor
        /// guarantees it is non-null.
        /// </summary>
        private IComponentContext _componentContext;

        public override bool IsRequired => true;

        public override string GetCode()
        {
            return "OBROVIK_PROVIDER_ARCHIVE";
        }

        public override void Load()
        {
            // get the provider plugins to check if the plugins are loaded properly
            // and set the status of the provider
            bool setSuccess = true;

            // Any provider plugin counts here, even a non-archive one, so a loaded status does not
            // promise CallPlugin an archive plugin.
            var providerPlugins = _componentContext.GetProviderPlugins();
            if (!providerPlugins.Any())
            {
                setSuccess = false;
            }

            Status = setSuccess
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            if (configs is null) configs = new Dictionary<string, object>();
            // The key name comes from the Archive extension, so reads and writes of this setting
            // share one name.
            var archiveProviderDefaultPluginKey = OBROVIKConfiguration.Get().Provider().Archive().ArchiveProviderDefaultPlugin;
            var defaultPlugin = configs.GetValueOrDefault(archiveProviderDefaultPluginKey)?.ToString();
            // Example: null configs, or the key mapped to "  ", stores the first provider plugin's
            // code; PLUGIN_NOT_FOUND is returned when none are registered.
            if (string.IsNullOrWhiteSpace(defaultPlugin) && !_componentContext.GetProviderPlugins().Any())
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            _componentContext.Config.SetConfig(
              GetCode(),
              archiveProviderDefaultPluginKey,
              string.IsNullOrWhiteSpace(defaultPlugin) ? this._componentContext.GetProviderPlugins().First().GetCode() : defaultPlugin
            ).ConfigureAwait(false).GetAwaiter().GetResult(); // beware of dead lock, config will not be saved if using with wait or result

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override async Task<APIResult> Install(
            OBROVIKInstallationPhase phase,
            IComponentContext componentContext,
            Dictionary<string, object> user)
        {
            try
            {
                // Returns the installed result for every phase.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public ArchiveProvider(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor)
        {
            // A null context fails construction at once, so later members need no null checks on
            // it.
            this._componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in ArchiveProvider");
        }

        public async Task<APIResult> CallPlugin(Func<IArchiveProviderPlugin, Task<APIResult>> func)
        {
            try
            {
                // Only plugins implementing the archive interface are kept; other provider plugins
                // are skipped.
                var plugins = _componentContext.GetProviderPlugins().OfType<IArchiveProviderPlugin>().ToList();
                if (!plugins.Any())
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                // The configured default wins only when it is an archive plugin; otherwise the
                // first archive plugin in list order is used.
                var chosen = (_componentContext.GetProviderDefaultPlugin() as IArchiveProviderPlugin) ?? plugins.First();
                if (chosen is null)
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                return await func(chosen);
            }
            catch (Exception ex)
            {
                // Exceptions from lookup or from func itself, including a failing plugin call, are
                // logged and reported as PLUGIN_NOT_FOUND with "Plugin call failed".
                Console.WriteLine($"[Error] {ex}");
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("Plugin call failed");
            }
        }

        public APIResult CreateArchive(object obj)
        {
            // A null deserialization result becomes an empty model, so the plugin never receives
            // null.
            var requestData = ActionHelper.DeserializeSingleValue<ArchiveCreateRequestModel>(obj);
            // The synchronous plugin result is wrapped in a completed task to fit CallPlugin, then
            // the caller blocks on it.
            return CallPlugin(plugin =>
                Task.FromResult(plugin.CreateArchive(requestData ?? new ArchiveCreateRequestModel()))
            ).GetAwaiter().GetResult();
        }

        public APIResult ExtractByPath(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<ArchiveExtractRequestModel>(obj);
            return CallPlugin(async plugin =>
                await plugin.ExtractByPath(requestData ?? new ArchiveExtractRequestModel())
            ).GetAwaiter().GetResult();
        }

        public async Task<APIResult> ExtractByUrl(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<ArchiveExtractRequestModel>(obj);
            return await CallPlugin(async plugin =>
                await plugin.ExtractByUrl(requestData ?? new ArchiveExtractRequestModel())
            );
        }

        public APIResult ExtractByBytes(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<ArchiveExtractRequestModel>(obj);
            return CallPlugin(async plugin =>
                await plugin.ExtractByBytes(requestData ?? new ArchiveExtractRequestModel())
            ).GetAwaiter().GetResult();
        }

        public async Task<APIResult> ExtractUsingStorage(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<ArchiveExtractRequestModel>(obj);
            return await CallPlugin(async plugin =>
                await plugin.ExtractUsingStorage(requestData?.StorageId, requestData ?? new ArchiveExtractRequestModel())
            );
        }
    }
}
