/*
 * Routes key save, get, delete and list requests to a storage plugin taken from the component
 * context. It also reports load status and saves the default-plugin choice. Each key operation
 * deserializes its request object, then passes a delegate to CallPlugin. CallPlugin picks the
 * context's default plugin if that plugin is a key store plugin, otherwise the first one, and
 * turns any thrown exception into an error result.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Key.Store;
using TalteRex.Provider.Key.Store.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalteRex.Provider.Key.Store;

public class KeyStoreProvider : TalteRexProviderBase, IKeyStoreProvider
{
    private ILogger<KeyStoreProvider> _logger;
    private readonly IComponentContext _componentContext;

    public override bool IsRequired => true;

    public override string GetCode()
    {
        return "OBROVIK_PROVIDER_KEY_STORE";
    }

    public override void Load()
    {
        // Any provider plugin counts here, not only key store ones, so the status can read loaded
        // while CallPlugin still finds no IKeyStoreProviderPlugin.
        var hasPlugins = _componentContext.GetProviderPlugins().Any();
        Status = hasPlugins
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }

    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        // A null dictionary is treated as empty, so the setting falls back to the first plugin's
        // code.
        configs ??= [];
        var key = OBROVIKConfiguration.Get().Provider().KeyStore().DefaultPlugin;
        // A missing key, a null value or whitespace-only text all select the fallback; a value of
        // "  " stores the first loaded plugin's code. With no plugins loaded, PLUGIN_NOT_FOUND
        // is returned.
        var config = configs.GetValueOrDefault(key)?.ToString();

        if (string.IsNullOrWhiteSpace(config) && !_componentContext.GetProviderPlugins().Any())
        {
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
        }
        // The asynchronous write is waited on synchronously, so the method returns only after
        // SetConfig completes.
        _componentContext.Config.SetConfig(
            this.GetCode(),
            key,
            string.IsNullOrWhiteSpace(config)
                ? this._componentContext.GetProviderPlugins().First().GetCode()
                : config).ConfigureAwait(false).GetAwaiter().GetResult();

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public override async Task<APIResult> Install(
        OBROVIKInstallationPhase phase,
        IComponentContext componentContext,
        Dictionary<string, object>? user)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public override async Task<APIResult> UnInstall(
        OBROVIKUnInstallationPhase phase,
        IComponentContext? componentContext)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + e.Message);
        }
    }

    public KeyStoreProvider(IComponentContext componentContext, ILogger<KeyStoreProvider> logger)
    {
        _logger = logger;
        // A null context stops construction at once, so later methods use _componentContext
        // without null checks.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in KeyStoreProvider");
    }

    public async Task<APIResult> CallPlugin(Func<IKeyStoreProviderPlugin, Task<APIResult>> func)
    {
        try
        {
            // Get plugins directly from componentContext
            var plugins = _componentContext.GetProviderPlugins().OfType<IKeyStoreProviderPlugin>().ToList();

            if (!plugins.Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }

            // Prefer a configured/default plugin set via component context when available
            var plugin = _componentContext.GetProviderDefaultPlugin() as IKeyStoreProviderPlugin ?? plugins.FirstOrDefault();

            if (plugin is null)
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }

            // Exceptions thrown by the delegate or the plugin are caught below, so callers get an
            // APIResult instead.
            return await func(plugin);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Error] {ex}");
            // Every failure is reported with the PLUGIN_NOT_FOUND code and "Plugin call failed";
            // the details go only to the console.
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("Plugin call failed");
        }
    }

    // IKeyStoreProvider Interface Implementation
    public async Task<APIResult> SaveKey(object obj)
    {
        // Deserialization runs before CallPlugin, so an exception here is not caught and reaches
        // the caller.
        var requestData = obj.DeserializeSingleValue<SaveKeyRequestModel>();
        return await CallPlugin(async (plugin) =>
        {
            // Absent request fields become empty strings and an empty metadata dictionary, so the
            // plugin never gets null arguments from this call.
            return await plugin.SaveKey(
                requestData?.Name ?? "",
                requestData?.Type ?? "",
                requestData?.Payload ?? "",
                requestData?.Metadata ?? new Dictionary<string, string>()
            );
        });
    }

    public async Task<APIResult> GetKey(object obj)
    {
        var requestData = obj.DeserializeSingleValue<GetKeyRequestModel>();

        return await CallPlugin(async (plugin) =>
        {
            return await plugin.GetKey(requestData?.Name ?? "");
        });
    }

    public async Task<APIResult> DeleteKey(object obj)
    {
        var requestData = obj.DeserializeSingleValue<DeleteKeyRequestModel>();

        return await CallPlugin(async (plugin) =>
        {
            return await plugin.DeleteKey(requestData?.Name ?? "");
        });
    }

    public async Task<APIResult> ListKeys()
    {
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.ListKeys();
        });
    }
}
