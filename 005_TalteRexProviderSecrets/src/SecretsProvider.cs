/*
 * Routes requests to get, list, set and delete secrets to one secrets plugin found in the
 * component context. The public *Action methods first run OwnerCheck on the request's component
 * code, and they call the plain method only when OwnerCheck returns null. Each plain method
 * deserializes its request and passes a lambda to CallPlugin, which picks the plugin through
 * ResolvePluginAsync. Resolution tries the requested plugin code first, then the stored default,
 * then a plan-based choice on managed environments, then the database plugin and finally the local
 * one. SaveConfiguration stores the default plugin code under this provider's code, and every call
 * reads it back.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Secrets;
using TalteRex.Provider.Secrets.Extensions;

using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Secrets;

public class SecretsProvider : TalteRexProviderBase, ISecretsProvider
{
    /// <summary>
    /// Plugin codes are compared with each plugin's GetCode() during resolution, so a plugin that
    /// is not an ITalteRexPlugin never matches any of them.
    /// </summary>
    private const string DatabasePluginCode = "OBROVIK_PLUGIN_SECRETS_DATABASE";
    private const string LocalPluginCode = "OBROVIK_PLUGIN_SECRETS_LOCAL_AES_GCM";
    private const string SanctumPluginCode = "OBROVIK_PLUGIN_SECRETS_SANCTUM";

    private readonly IComponentContext _componentContext;
    private readonly IHWSEntitlements _obrovikEntitlements;
    private readonly ILogger<SecretsProvider> _logger;

    public SecretsProvider(IComponentContext componentContext, IHWSEntitlements obrovikEntitlements, ILogger<SecretsProvider> logger)
    {
        // Null dependencies make construction fail at once rather than on the first secrets call;
        // the logger is not checked.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in SecretsProvider");
        _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK entitlements must be provided via factory in SecretsProvider");
        _logger = logger;
    }

    /// <summary>
    /// SecretsProvider is a required provider.
    /// </summary>
    public override bool IsRequired
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Gets the unique code identifier for this provider.
    /// </summary>
    /// <returns>The provider code as a string.</returns>
    public override string GetCode()
    {
        return "OBROVIK_PROVIDER_SECRETS";
    }

    /// <summary>
    /// Loads the secrets provider and validates plugin availability.
    /// </summary>
    public override void Load()
    {
        var providerPlugins = _componentContext.GetProviderPlugins();
        // The provider counts as loaded when at least one provider plugin of any kind is present;
        // this does not check for a secrets plugin, which CallPlugin filters for later.
        Status = providerPlugins.Any()
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Saves the configuration for the secrets provider.
    /// </summary>
    /// <param name="configs">The configuration dictionary to save. If null, an empty dictionary is used.</param>
    /// <returns>An <see cref="APIResult"/> indicating the result of the operation.</returns>
    public override APIResult SaveConfiguration(Dictionary<string, object>? configs)
    {
        // The key looked up is the configuration name itself, so a caller passes e.g. {
        // "OBROVIK_PROVIDER_SECRETS_DEFAULT_PLUGIN": "OBROVIK_PLUGIN_SECRETS_LOCAL_AES_GCM" }. A missing,
        // null or blank value leaves the stored default unchanged, and success is returned either
        // way.
        configs ??= new Dictionary<string, object>();
        var DefaultPlugin = OBROVIKConfiguration.Get().Provider().Secrets().DefaultPlugin;
        var DefaultPluginValue = configs.GetValueOrDefault(DefaultPlugin)?.ToString();
        if (!string.IsNullOrWhiteSpace(DefaultPluginValue))
        {
            // This blocks on the async config write; ResolvePluginAsync later reads the stored
            // value as configuredDefault.
            _componentContext.Config.SetConfig(GetCode(), DefaultPlugin, DefaultPluginValue).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Installs or updates the secrets provider.
    /// </summary>
    /// <param name="phase">The installation phase indicating the lifecycle point.</param>
    /// <param name="componentContext">The component context for the production environment.</param>
    /// <param name="user">The user dictionary containing installation data.</param>
    /// <returns>An <see cref="APIResult"/> indicating the result of the operation.</returns>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user)
    {
        // No setup is done here, so every phase reports COMPONENT_INSTALLED.
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();

        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// Uninstalls the secrets provider.
    /// </summary>
    /// <param name="phase">The uninstallation phase indicating the lifecycle point.</param>
    /// <param name="componentContext">The component context.</param>
    /// <returns>An <see cref="APIResult"/> indicating the result of the operation.</returns>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        // Nothing is removed, so every phase reports COMPONENT_UNINSTALLED.
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// Gets a secret value for a component's configuration key.
    /// </summary>
    /// <param name="obj">The serialized <see cref="GetSecretRequestModel"/>.</param>
    /// <returns>An <see cref="APIResult"/> containing the secret value.</returns>
    public async Task<APIResult> GetSecret(object obj)
    {
        // Missing fields reach the plugin as empty strings, and a null Plugin leaves the choice to
        // ResolvePluginAsync. These plain methods do no owner check; the *Action methods add one.
        var requestData = obj.DeserializeSingleValue<GetSecretRequestModel>();
        return await CallPlugin(plugin => plugin.GetSecret(
            requestData?.ComponentCode ?? "",
            requestData?.Key ?? ""),
            requestData?.Plugin);
    }


    /// <summary>
    /// Gets all secrets for a component.
    /// </summary>
    /// <param name="obj">The serialized <see cref="GetSecretsByCodeRequestModel"/>.</param>
    /// <returns>An <see cref="APIResult"/> containing all secrets for the component.</returns>

    public async Task<APIResult> GetSecretsByCode(object obj)
    {
        // Null handling is the same as in GetSecret: a missing component code reaches the plugin
        // as an empty string.
        var requestData = obj.DeserializeSingleValue<GetSecretsByCodeRequestModel>();
        return await CallPlugin(plugin => plugin.GetSecretsByCode(
            requestData?.ComponentCode ?? ""),
            requestData?.Plugin);
    }


    /// <summary>
    /// Sets a secret value for a component's configuration key.
    /// </summary>
    /// <param name="obj">The serialized <see cref="SetSecretRequestModel"/>.</param>
    /// <returns>An <see cref="APIResult"/> indicating the result of the operation.</returns>

    public async Task<APIResult> SetSecret(object obj)
    {
        // A missing Value is passed to the plugin as an empty string rather than rejected here.
        var requestData = obj.DeserializeSingleValue<SetSecretRequestModel>();
        return await CallPlugin(plugin => plugin.SetSecret(
            requestData?.ComponentCode ?? "",
            requestData?.Key ?? "",
            requestData?.Value ?? ""),
            requestData?.Plugin);
    }

    /// <summary>
    /// Deletes a secret value for a component's configuration key.
    /// </summary>
    /// <param name="obj">The serialized <see cref="DeleteSecretRequestModel"/>.</param>
    /// <returns>An <see cref="APIResult"/> indicating the result of the operation.</returns>

    public async Task<APIResult> DeleteSecret(object obj)
    {
        var requestData = obj.DeserializeSingleValue<DeleteSecretRequestModel>();
        return await CallPlugin(plugin => plugin.DeleteSecret(
            requestData?.ComponentCode ?? "",
            requestData?.Key ?? ""),
            requestData?.Plugin);
    }

    /// <summary>
    /// Action to retrieve a secret value.
    /// </summary>
    /// <param name="obj">The serialized request model.</param>
    /// <returns>An <see cref="APIResult"/> containing the secret value.</returns>
    public Task<APIResult> GetSecretAction(object obj)
    {
        // The request is deserialized twice, once here for the owner check and again inside
        // GetSecret. A non-null OwnerCheck result short-circuits the ?? operator, so GetSecret is
        // never started.
        var requestData = obj.DeserializeSingleValue<GetSecretRequestModel>();
        return OwnerCheck(requestData?.ComponentCode) ?? GetSecret(obj);
    }

    /// <summary>
    /// Action to retrieve secrets by code.
    /// </summary>
    /// <param name="obj">The serialized request model.</param>
    /// <returns>An <see cref="APIResult"/> containing the secrets.</returns>
    public Task<APIResult> GetSecretsByCodeAction(object obj)
    {
        var requestData = obj.DeserializeSingleValue<GetSecretsByCodeRequestModel>();
        return OwnerCheck(requestData?.ComponentCode) ?? GetSecretsByCode(obj);
    }

    /// <summary>
    /// Action to set a secret value.
    /// </summary>
    /// <param name="obj">The serialized request model.</param>
    /// <returns>An <see cref="APIResult"/> indicating the result.</returns>
    public Task<APIResult> SetSecretAction(object obj)
    {
        var requestData = obj.DeserializeSingleValue<SetSecretRequestModel>();
        return OwnerCheck(requestData?.ComponentCode) ?? SetSecret(obj);
    }

    /// <summary>
    /// Action to delete a secret value.
    /// </summary>
    /// <param name="obj">The serialized request model.</param>
    /// <returns>An <see cref="APIResult"/> indicating the result.</returns>
    public Task<APIResult> DeleteSecretAction(object obj)
    {
        var requestData = obj.DeserializeSingleValue<DeleteSecretRequestModel>();
        return OwnerCheck(requestData?.ComponentCode) ?? DeleteSecret(obj);
    }

    /// <summary>
    /// Secrets actions may always be called by the platform, and by a provider only
    /// for its own component.
    ///
    /// Returns null when the caller is allowed; otherwise the refusal to return.
    /// </summary>
    private Task<APIResult>? OwnerCheck(string? componentCode)
    {
        // A platform (user) caller passes for any component. A component caller passes only when its
        // ComponentCode equals the requested code exactly (ordinal, case-sensitive), so "ABC"
        // asking for "abc" is refused. A null context or any other caller type is refused.
        var caller = ActionCallerContextAccessor.CurrentContext;

        if (caller?.Type == CallerType.User)
        {
            return null;
        }

        // A blank requested code is refused even when the caller's own code is also blank.
        if (caller?.Type == CallerType.Component && !string.IsNullOrWhiteSpace(componentCode)
            && string.Equals(caller.ComponentCode, componentCode, StringComparison.Ordinal))
        {
            return null;
        }

        _logger.LogWarning("Secrets: {Caller} asked for the secrets of {Owner}; refused",
            caller?.ComponentCode ?? "(unknown caller)", componentCode ?? "(none)");

        // The refusal is returned as an already-completed task so it can sit on the left of ?? in
        // the *Action methods.
        return Task.FromResult(ErrorCodes.Get().Authorization().UNAUTHORIZED_ACCESS
            .GetAPIResult(componentCode ?? ""));
    }

    private async Task<APIResult> CallPlugin(Func<ISecretsProviderPlugin, Task<APIResult>> func, string? pluginName = null)
    {
        try
        {
            // Only plugins implementing ISecretsProviderPlugin are candidates, and the list is
            // built again on every call.
            var plugins = _componentContext.GetProviderPlugins().OfType<ISecretsProviderPlugin>().ToList();
            if (!plugins.Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }

            // A null result means no candidate matched the requested code or any fallback rule.
            var plugin = await ResolvePluginAsync(plugins, pluginName);
            if (plugin == null)
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("No secrets plugin could be resolved for the current workspace environment.");
            }
            // The runtime type name is used for logging when the plugin exposes no code.
            var _pluginCode = (plugin as ITalteRexPlugin)?.GetCode() ?? plugin.GetType().Name;
            _logger.LogInformation("Secrets CallPlugin resolved plugin={Plugin}", _pluginCode);
            Console.WriteLine($"[SecretsProvider] CallPlugin resolved plugin={_pluginCode}");
            // Exceptions thrown by the plugin call are also caught below and reported with the
            // PLUGIN_NOT_FOUND code.
            return await func(plugin);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error calling secrets plugin.");
            Console.WriteLine($"[Error] {exception}");
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("");
        }
    }

    private async Task<ISecretsProviderPlugin?> ResolvePluginAsync(List<ISecretsProviderPlugin> plugins, string? pluginName)
    {
        // An explicit plugin name is final: if no plugin has that code, the result is null and no
        // fallback is tried.
        if (!string.IsNullOrWhiteSpace(pluginName))
        {
            return plugins.FirstOrDefault(p => ((p as ITalteRexPlugin)?.GetCode()) == pluginName);
        }

        // The stored default is used only when a plugin with that code is present; otherwise
        // resolution goes on as if no default were set.
        var configuredDefault = (await _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Provider().Secrets().DefaultPlugin))?.ToString() ?? "";
        if (!string.IsNullOrWhiteSpace(configuredDefault))
        {
            var explicitPlugin = plugins.FirstOrDefault(p => ((p as ITalteRexPlugin)?.GetCode()) == configuredDefault);
            if (explicitPlugin != null)
            {
                return explicitPlugin;
            }
        }

        // On managed environments the plan decides, with no further fallback. Free plans get the
        // database plugin and all others the Sanctum one, and if that plugin is absent the result
        // is null.
        if (_componentContext.Environment.IsManaged)
        {
            var freeTenant = await IsManagedFreeAsync();
            var targetCode = freeTenant ? DatabasePluginCode : SanctumPluginCode;
            return plugins.FirstOrDefault(p => ((p as ITalteRexPlugin)?.GetCode()) == targetCode);
        }

        // Outside managed environments the database plugin is preferred, and the local plugin is
        // the last resort.
        var databasePlugin = plugins.FirstOrDefault(p => ((p as ITalteRexPlugin)?.GetCode()) == DatabasePluginCode);
        if (databasePlugin != null)
        {
            return databasePlugin;
        }

        return plugins.FirstOrDefault(p => ((p as ITalteRexPlugin)?.GetCode()) == LocalPluginCode);
    }

    private async Task<bool> IsManagedFreeAsync()
    {
        try
        {
            // A plan counts as free when its code or name contains FREE in any case, e.g. PlanName
            // "Starter Free". It also counts as free when PriceCents, or UnitPriceCents if that is
            // null, parses as exactly 0; "0.00" does not parse as a long and so does not count.
            var instanceData = await _obrovikEntitlements.GetInstanceWorkspaceData();
            var planCode = instanceData.GetValueOrDefault("PlanCode")?.ToString() ?? "";
            var planName = instanceData.GetValueOrDefault("PlanName")?.ToString() ?? "";
            var combined = $"{planCode} {planName}";
            if (combined.Contains("FREE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var priceValue = instanceData.GetValueOrDefault("PriceCents") ?? instanceData.GetValueOrDefault("UnitPriceCents");
            if (priceValue != null && long.TryParse(priceValue.ToString(), out var priceCents) && priceCents == 0)
            {
                return true;
            }
        }
        catch (Exception exception)
        {
            // Any failure while reading entitlements counts as not free, which sends managed
            // workspaces to the Sanctum plugin.
            _logger.LogWarning(exception, "Failed to determine whether the managed workspace is on a free plan.");
        }

        return false;
    }
}
