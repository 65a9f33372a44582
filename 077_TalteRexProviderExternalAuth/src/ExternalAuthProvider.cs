/*
 * Routes external sign-in requests to one of the component's registered provider plugins and
 * stores which plugins are configured. SaveConfiguration writes a default plugin code and a
 * comma-joined plugin list, filling blank values from the registered plugins. Login and
 * Authenticate deserialize their request, then go through CallPlugin, which picks a plugin and
 * awaits the supplied callback on it. GetProviders lists the registered plugins with name, logo
 * and a default flag. CallPlugin and GetProviders turn exceptions into error APIResults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.External.Auth;
using TalteRex.Provider.External.Auth.Extensions;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.External.Auth
{
    public class ExternalAuthProvider : TalteRexProviderBase, IExternalAuthProvider
    {
        private readonly IComponentContext _componentContext;
        private readonly ILogger<ExternalAuthProvider> _logger;

        public override bool IsRequired => true;

        public override string GetCode()
        {
            return "OBROVIK_PROVIDER_EXTERNAL_AUTH";
        }

        /// <summary>
        /// Example: with empty configs and registered plugins A and B, the default becomes "A" and
        /// the list becomes "A,B". Supplied codes are stored as given and are not checked against
        /// the registered plugins.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            configs ??= new Dictionary<string, object>();

            string defaultPluginKey = OBROVIKConfiguration.Get().Provider().ExternalAuth().ExternalAuthProviderDefaultPlugin;
            string? defaultPluginCode = configs.GetValueOrDefault(defaultPluginKey)?.ToString();
            // This error returns before anything is written, so a failed save leaves both stored
            // keys untouched.
            if (string.IsNullOrWhiteSpace(defaultPluginCode) && !_componentContext.GetProviderPlugins().Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }
            // SetConfig is awaited synchronously, so the default key is written before the plugin
            // list is resolved.
            _componentContext.Config.SetConfig(GetCode(), defaultPluginKey, string.IsNullOrWhiteSpace(defaultPluginCode)
                ? _componentContext.GetProviderPlugins().First().GetCode()
                : defaultPluginCode).ConfigureAwait(false).GetAwaiter().GetResult();

            string pluginsKey = OBROVIKConfiguration.Get().Provider().ExternalAuth().ExternalAuthProviderPlugins;
            string? pluginCodes = configs.GetValueOrDefault(pluginsKey)?.ToString();
            // Blank or missing input means every registered plugin code is joined with commas, in
            // registration order.
            string resolvedPluginCodes = string.IsNullOrWhiteSpace(pluginCodes)
                ? string.Join(",", _componentContext.GetProviderPlugins().Select(x => x.GetCode()))
                : pluginCodes;
            _componentContext.Config.SetConfig(GetCode(), pluginsKey, resolvedPluginCodes).ConfigureAwait(false).GetAwaiter().GetResult();

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Reports success without using the phase, the component context or the user data.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
        {
            try
            {
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Like Install, reports success without acting on its arguments.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        public ExternalAuthProvider(IComponentContext componentContext, ILogger<ExternalAuthProvider> logger)
        {
            // Both dependencies are checked here, so the other members can use them without null
            // checks.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in ExternalAuthProvider.");
            _logger = logger ?? throw new InvalidOperationException("Logger must be provided via factory in ExternalAutheProvider.");
        }

        /// <summary>
        /// Picks the plugin in three steps: an explicit code match, then the context's default
        /// plugin, then the first registered plugin. Any exception, including one thrown by func,
        /// comes back as PLUGIN_NOT_FOUND with the exception message attached.
        /// </summary>
        public async Task<APIResult> CallPlugin(string pluginCode, Func<IExternalAuthProviderPlugin, Task<APIResult>> func)
        {
            try
            {
                var pluginsLocal = _componentContext.GetProviderPlugins()
                    .OfType<IExternalAuthProviderPlugin>().ToList();

                // This check is what lets the fallback below call First() without throwing.
                if (!pluginsLocal.Any())
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }

                IExternalAuthProviderPlugin? plugin = null;

                // explicit plugin
                if (!string.IsNullOrEmpty(pluginCode))
                {
                    // An unknown code does not fail; it falls through to the default plugin.
                    plugin = pluginsLocal.FirstOrDefault(p =>
                        (p as ITalteRexPlugin)?.GetCode() == pluginCode);
                }

                // default plugin
                if (plugin == null)
                {
                    // A default plugin that does not implement IExternalAuthProviderPlugin gives
                    // null here, which leads to the fallback.
                    plugin = (_componentContext.GetProviderDefaultPlugin() as IExternalAuthProviderPlugin);
                }

                // fallback
                if (plugin == null)
                {
                    plugin = pluginsLocal.First();
                }

                if (plugin == null)
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }

                return await func.Invoke(plugin);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND
                    .GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The request is deserialized outside CallPlugin, so failures here are not converted into
        /// an APIResult. A null request gives an empty plugin code and linkMode false, which means
        /// a plain Login on the default or first plugin.
        /// </summary>
        public async Task<APIResult> Login(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<ExternalAuthLoginModel>(obj);
            string pluginCode = request?.PluginCode ?? "";
            bool linkMode = request?.LinkMode ?? false;

            return await CallPlugin(pluginCode, async (plugin) =>
            {
                if (linkMode)
                {
                    // Link mode passes the password and code through, possibly as null; plain
                    // Login takes no request data.
                    return await plugin.Link(request?.Password, request?.Code);
                }

                return await plugin.Login();
            });
        }

        public async Task<APIResult> Authenticate(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<ExternalAuthAuthenticateModel>(obj);
            string pluginCode = requestData?.PluginCode ?? "";

            return await CallPlugin(pluginCode, async (plugin) =>
            {
                // A missing Code or IdToken becomes an empty string, while State is passed through
                // and may be null.
                return await plugin.Authenticate(
                    requestData?.Code ?? "",
                    requestData?.IdToken ?? "",
                    requestData?.State
                );
            });
        }

        /// <summary>
        /// The obj argument is ignored; the list covers every registered plugin that implements
        /// IExternalAuthProviderPlugin.
        /// </summary>
        public async Task<APIResult> GetProviders(object obj)
        {
            try
            {
                var plugins = _componentContext.GetProviderPlugins()
                    .OfType<IExternalAuthProviderPlugin>().ToList();

                // The default comes from the component context, not from the value
                // SaveConfiguration stored.
                var defaultPluginCode = _componentContext.GetProviderDefaultPlugin()?.GetCode();

                var data = plugins.Select(plugin =>
                {
                    var pluginCode = (plugin as ITalteRexPlugin)?.GetCode() ?? "";
                    return new ExternalAuthProviderInfoModel
                    {
                        PluginCode = pluginCode,
                        Name = plugin.GetDisplayName(),
                        LogoUrl = plugin.GetLogoUrl(),
                        IsDefault = !string.IsNullOrEmpty(defaultPluginCode) && pluginCode == defaultPluginCode
                    };
                }).ToList();

                return SuccessCodes.Get().Core().CONFIGURATION_RETRIEVED_SUCCESSFULLY.GetAPIResult(data);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }
    }
}
