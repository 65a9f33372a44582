/*
 * Routes secret get, list, set and delete requests to a single secrets plugin chosen on each call
 * from the plugins the component context reports. Each public secret method deserializes its
 * request, wraps the plugin call in a lambda and hands it, with the optional requested plugin
 * code, to CallPlugin. CallPlugin filters the plugins, resolves one through ResolvePluginAsync and
 * runs the lambda. Resolution tries the requested code first, then the default stored by
 * SaveConfiguration under this provider's code, then a fallback based on the environment that may
 * read workspace entitlements.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Provider.Secrets.Extensions;
using TalteRex.Abstractions.Providers.Secrets;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Secrets;

public class SecretsProvider : TalteRexProviderBase, ISecretsProvider
{
    /// <summary>
    /// These codes are matched against each plugin's GetCode() only in the fallback steps of
    /// ResolvePluginAsync.
    /// </summary>
    private const string DatabasePluginCode = "OBROVIK_PLUGIN_SECRETS_DATABASE";
    private const string LocalPluginCode = "OBROVIK_PLUGIN_SECRETS_LOCAL_AES_GCM";
    private const string SanctumPluginCode = "OBROVIK_PLUGIN_SECRETS_SANCTUM";

    private readonly IComponentContext _componentContext;
    private readonly IHWSEntitlements _obrovikEntitlements;
    private readonly ILogger<SecretsProvider> _logger;

    public SecretsProvider(IComponentContext componentContext, IHWSEntitlements obrovikEntitlements, ILogger<SecretsProvider> logger)
    {
        // Context and entitlements are rejected when null; the logger is stored as given.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in SecretsProvider");
        _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK entitlements must be provided via factory in SecretsProvider");
        _logger = logger;
    }

    public override bool IsRequired => true;

    public override string GetCode()
    {
        // Also the config section under which SaveConfiguration writes the default plugin and
        // ResolvePluginAsync reads it back.
        return "OBROVIK_PROVIDER_SECRETS";
    }

    public override void Load()
    {
        // Any provider plugin counts here; narrowing to ISecretsProviderPlugin happens only in
        // CallPlugin.
        bool isLoaded = _componentContext.GetProviderPlugins().Any();

        Status = isLoaded 
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult() 
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }

    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        // A null dictionary behaves like an empty one, so nothing is written and success is
        // returned.
        configs ??= [];

        string defaultPluginKey = OBROVIKConfiguration.Get().Provider().Secrets().DefaultPlugin;
        // The lookup key is the DefaultPlugin key name itself. The value is converted with
        // ToString, and a missing or blank value leaves the stored default untouched.
        string? defaultPlugin = configs.GetValueOrDefault(defaultPluginKey)?.ToString();

        if (!string.IsNullOrWhiteSpace(defaultPlugin))
        {
            // Blocks until SetConfig completes. Its result is discarded, so success is reported
            // whenever no exception escapes.
            _ = _componentContext.Config
                .SetConfig(GetCode(), defaultPluginKey, defaultPlugin)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
        }

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
    {
        try
        {
            // No installation work is done; every phase returns success.
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> GetSecret(object obj)
    {
        // When requestData is null, component code and key become empty strings and Plugin is
        // null, so resolution falls through to the configured default.
        GetSecretRequestModel? requestData = obj.DeserializeSingleValue<GetSecretRequestModel>();

        return await CallPlugin((ISecretsProviderPlugin plugin) => plugin.GetSecret(requestData?.ComponentCode ?? "", requestData?.Key ?? ""), requestData?.Plugin);
    }

    public async Task<APIResult> GetSecretsByCode(object obj)
    {
        GetSecretsByCodeRequestModel? requestData = obj.DeserializeSingleValue<GetSecretsByCodeRequestModel>();

        return await CallPlugin((ISecretsProviderPlugin plugin) => plugin.GetSecretsByCode(requestData?.ComponentCode ?? ""), requestData?.Plugin);
    }

    public async Task<APIResult> SetSecret(object obj)
    {
        SetSecretRequestModel? requestData = obj.DeserializeSingleValue<SetSecretRequestModel>();

        return await CallPlugin((ISecretsProviderPlugin plugin) => plugin.SetSecret(requestData?.ComponentCode ?? "", requestData?.Key ?? "", requestData?.Value ?? ""), requestData?.Plugin);
    }

    public async Task<APIResult> DeleteSecret(object obj)
    {
        DeleteSecretRequestModel? requestData = obj.DeserializeSingleValue<DeleteSecretRequestModel>();

        return await CallPlugin((ISecretsProviderPlugin plugin) => plugin.DeleteSecret(requestData?.ComponentCode ?? "", requestData?.Key ?? ""), requestData?.Plugin);
    }

    // --- HELPER TO ROUTE TO ACTIVE PLUGIN ---
    private async Task<APIResult> CallPlugin(Func<ISecretsProviderPlugin, Task<APIResult>> func, string? pluginName = null)
    {
        try
        {
            // Only plugins implementing ISecretsProviderPlugin are candidates; an empty list ends
            // the call before any config or entitlement lookup.
            List<ISecretsProviderPlugin> activePlugins = _componentContext.GetProviderPlugins().OfType<ISecretsProviderPlugin>().ToList();

            if (!activePlugins.Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }

            // Resolve explicit plugin first, then configured default, then environment/manage-aware defaults.
            var resolvedPlugin = await ResolvePluginAsync(activePlugins, pluginName);

            var activePlugin = resolvedPlugin;
            // Null when an explicitly requested code matches no active plugin, or when the
            // fallback target code is absent.
            if (activePlugin == null)
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("No secrets plugin could be resolved for the current workspace environment.");
            }

            // Plugins not implementing ITalteRexPlugin are logged by type name; they can never be
            // matched by code during resolution.
            string pluginCode = (activePlugin as ITalteRexPlugin)?.GetCode()
                ?? activePlugin.GetType().Name;

            _logger.LogInformation("Secrets CallPlugin resolved plugin={Plugin}", pluginCode);
            Console.WriteLine($"[SecretsProvider] CallPlugin resolved plugin={pluginCode}");

            // Exceptions thrown by the plugin operation are also caught below.
            return await func(activePlugin);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error calling secrets plugin.");
            // Every exception, including failures inside the plugin operation, is reported as
            // PLUGIN_NOT_FOUND carrying the exception message.
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult(ex.Message);
        }
    }

    private async Task<ISecretsProviderPlugin?> ResolvePluginAsync(List<ISecretsProviderPlugin> plugins, string? pluginName)
    {
        if (!string.IsNullOrWhiteSpace(pluginName))
        {
            // An explicit request never falls back. For example, asking for an inactive code
            // returns null even if the database plugin is present.
            return plugins.FirstOrDefault(p => ((p as ITalteRexPlugin)?.GetCode()) == pluginName);
        }

        // Read on every call, so a newly saved default applies to the next request; a missing
        // entry becomes an empty string.
        string configuredDefault = (await _componentContext.Config
            .GetConfig(GetCode(), OBROVIKConfiguration.Get().Provider().Secrets().DefaultPlugin))?.ToString() ?? "";

        if (!string.IsNullOrWhiteSpace(configuredDefault))
        {
            // A configured code that matches no active plugin drops through to the environment
            // rules instead of failing.
            var configured = plugins.FirstOrDefault(p => ((p as ITalteRexPlugin)?.GetCode()) == configuredDefault);
            if (configured != null)
            {
                return configured;
            }
        }

        // Managed workspaces have exactly one candidate: the database plugin for free plans,
        // otherwise the sanctum plugin, with no further fallback.
        if (_componentContext.Environment.IsManaged)
        {
            bool freeTenant = await IsManagedFreeAsync();
            string targetCode = freeTenant ? DatabasePluginCode : SanctumPluginCode;
            return plugins.FirstOrDefault(p => ((p as ITalteRexPlugin)?.GetCode()) == targetCode);
        }

        // Outside managed environments, the database plugin is preferred and the local AES-GCM
        // plugin is the last resort.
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
            Dictionary<string, object> entitlements = await _obrovikEntitlements.GetInstanceWorkspaceData();
            string planCode = entitlements.GetValueOrDefault("PlanCode")?.ToString() ?? "";
            string planName = entitlements.GetValueOrDefault("PlanName")?.ToString() ?? "";
            // For example, PlanCode "" and PlanName "Free Tier" combine to "Free Tier", which
            // matches case-insensitively and returns true.
            string combinedPlanText = $"{planCode} {planName}".Trim();

            if (combinedPlanText.Contains("FREE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // PriceCents wins whenever present; UnitPriceCents is consulted only when PriceCents
            // is missing or null.
            object? priceValue = entitlements.GetValueOrDefault("PriceCents") ?? entitlements.GetValueOrDefault("UnitPriceCents");

            // "0" means free, while "499", a non-numeric value or a missing price all return
            // false.
            return priceValue != null && long.TryParse(priceValue.ToString(), out long priceCents) && priceCents == 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to determine whether the managed workspace is on a free plan.");
            // A failed entitlement lookup counts as a paid plan, routing managed workspaces to the
            // sanctum plugin.
            return false;
        }
    }
}
