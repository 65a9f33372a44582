/*
 * Routes hash and hash-validation requests to a chosen hash plugin, and reports the provider's own
 * load, configuration and install status. Hash and Validate deserialize the incoming object into a
 * request model. They then go through CallPlugin, which picks one IHashProviderPlugin from the
 * component context and runs the plugin call inside one try/catch. SaveConfiguration stores the
 * default plugin's code under the key from HashProviderOBROVIKConfiguration. Load sets Status from
 * whether the context has any provider plugins. All plugin lookups go through the shared
 * _componentContext, which the constructor requires.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Provider.Hash.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace TalteRex.Provider.Hash;

public class HashProvider : TalteRexProviderBase, IHashProvider
{
    private ILogger<HashProvider> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IComponentContext _componentContext;

    public override bool IsRequired { get { return true; } }

    public override string GetCode()
    {
        return "OBROVIK_PROVIDER_HASH";
    }

    public override void Load()
    {
        // Status becomes COMPONENT_LOADED when the context reports at least one provider plugin of
        // any type, and COMPONENT_NOT_LOADED when the list is empty.
        bool hasPlugins = true;

        if (!_componentContext.GetProviderPlugins().Any())
        {
            hasPlugins = false;
        }

        this.Status = hasPlugins ? (
                    SuccessCodes.Get()
                    .TalteRex()
                    .COMPONENT_LOADED)
                    .GetAPIResult()
                : (
                    ErrorCodes.Get()
                    .TalteRex()
                    .COMPONENT_NOT_LOADED).GetAPIResult();
    }

    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        // A null dictionary is treated as empty, so the stored value falls back to the first
        // plugin's code.
        if (configs == null)
        {
            configs = new Dictionary<string, object>();
        }
        string providerKey = OBROVIKConfiguration.Get().Provider().Hash().DefaultPlugin;

        string? defaultPlugin = configs.GetValueOrDefault(providerKey)?.ToString();
        // This fails only when no explicit default is given and there is no plugin to fall back
        // to. For example, with an empty configs and plugins [A, B], A's code is stored.
        if (string.IsNullOrWhiteSpace(defaultPlugin) && !_componentContext.GetProviderPlugins().Any())
        {
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
        }
        // The async SetConfig call is blocked on synchronously, because this override returns a
        // plain APIResult.
        _componentContext.Config.SetConfig(GetCode(), providerKey, string.IsNullOrWhiteSpace(defaultPlugin)? _componentContext.GetProviderPlugins().First().GetCode():defaultPlugin).ConfigureAwait(false).GetAwaiter().GetResult();

        return SuccessCodes
                        .Get()
                        .Core()
                        .CONFIGURATION_SET_SUCCESSFULLY
                        .GetAPIResult();
    }

    /// <summary>
    /// Reports COMPONENT_INSTALLED for every phase without touching the context or the user data.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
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

    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            return SuccessCodes
                                .Get()
                                .TalteRex()
                                .COMPONENT_UNINSTALLED
                                .GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + e.Message);
        }

    }


    public HashProvider(
            IComponentContext componentContext,
            IHttpContextAccessor httpContextAccessor,
            ILogger<HashProvider> logger)
    {
        // A missing component context fails construction at once, because Load, SaveConfiguration
        // and CallPlugin all dereference it.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in HashProvider");
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Picks a plugin in this order: the one whose code equals pluginName, then the context's
    /// default plugin, then the first hash-capable plugin. It then awaits func on that plugin.
    /// </summary>
    public async Task<APIResult> CallPlugin(Func<IHashProviderPlugin, Task<APIResult>> func, string? pluginName = default)
    {
        try
        {
            var providerPlugins = _componentContext.GetProviderPlugins();
            System.Console.WriteLine($"[Hash.CallPlugin] GetProviderPlugins count={providerPlugins.Count} codes=[{string.Join(", ", providerPlugins.Select(p => p.GetCode()))}] pluginName={pluginName}");
            // Only plugins that implement IHashProviderPlugin are candidates. Other provider
            // plugins count toward the logged total but can never be selected here.
            var plugins = providerPlugins.OfType<IHashProviderPlugin>().ToList();
            System.Console.WriteLine($"[Hash.CallPlugin] OfType<IHashProviderPlugin> count={plugins.Count}");
            if (!plugins.Any())
            {
                System.Console.WriteLine("[Hash.CallPlugin] FAIL: no IHashProviderPlugin after OfType");
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }

            IHashProviderPlugin? plugin = null;
            if (!string.IsNullOrEmpty(pluginName))
            {
                // The code must match pluginName exactly. An unknown name gives null and drops
                // through to the default.
                plugin = plugins.FirstOrDefault(p => (p as ITalteRexPlugin)?.GetCode() == pluginName);
            }
            // The default plugin is used only if it implements IHashProviderPlugin. It is not
            // checked against the filtered list.
            plugin ??= _componentContext.GetProviderDefaultPlugin() as IHashProviderPlugin;
            plugin ??= plugins.FirstOrDefault();

            if (plugin is null)
            {
                System.Console.WriteLine("[Hash.CallPlugin] FAIL: selected plugin is null");
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }

            System.Console.WriteLine("[Hash.CallPlugin] using plugin=" + (plugin as ITalteRexPlugin)?.GetCode());
            return await func(plugin);
        }
        catch (Exception e)
        {
            System.Console.WriteLine("[Hash.CallPlugin] EXCEPTION: " + e.GetType().Name + ": " + e.Message);
            _logger.LogError(e, "Error calling hash plugin.");
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult(e.Message);
        }
    }

    public Task<APIResult> Hash(object obj)
    {
        System.Console.WriteLine("[Hash.Hash] objType=" + obj?.GetType().FullName);
        // If deserialization yields null, hashing still runs on an empty string with null options
        // and the default plugin selection.
        var requestData = obj.DeserializeSingleValue<HashRequestModel>();

        System.Console.WriteLine($"[Hash.Hash] deserialized={requestData is not null} textLen={requestData?.Text?.Length ?? 0}");
        return CallPlugin((plugin) =>
        {
            // The plugin's Hash is synchronous, so its result is wrapped in a completed task to
            // fit CallPlugin's delegate.
            return Task.FromResult(plugin.Hash(requestData?.Text ?? "", requestData?.Options));
        }, requestData?.Plugin);
    }

    public Task<APIResult> Validate(object obj)
    {
        var requestData = obj.DeserializeSingleValue<HashValidateRequestModel>();

        return CallPlugin((plugin) =>
        {
            // Missing text or hash values become empty strings, so the plugin always receives
            // non-null strings.
            return Task.FromResult(
                plugin.Validate(requestData?.Text ?? "", requestData?.Hash ?? "", requestData?.Options)
            );
        }, requestData?.Plugin);
    }

    /// <summary>
    /// Asks the authentication provider, through a component action, for the id of the current HTTP
    /// user. The result is an empty string when the action fails, returns no data, or there is no
    /// HttpContext user to pass.
    /// </summary>
    private async Task<string> GetUserId()
    {
        var userId = "";

        var action = new TalteRexComponentActionRequest()
        {
            Action = Actions.Get().Provider().Authentication().GetUserId,
            Data = new GetUserIdModel() { User = _httpContextAccessor.HttpContext?.User }
        };

        var user = await _componentContext.Actions.RunAction(action);

        if (user.Success && user.Data != null)
        {
            userId = user.Data.ToString() ?? "";
        }

        return userId;
    }
}
