/*
 * Routes source-control requests to plugins taken from the component context and matches them by
 * site name without regard to case. Webhook and delivery calls pick one plugin by site. Account
 * and repository listings go through every plugin and merge the results. Install, uninstall and
 * configuration methods only return status codes. The plugin list is fetched again from the
 * context on each call, so the context reference set in the constructor is the only state the
 * class keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.SourceControl;

namespace TalteRex.Provider.SourceControl;

public class SourceControlProvider : TalteRexProviderBase, ISourceControlProvider
{
    /// <summary>
    /// Set once by the constructor, which rejects null, so every method can use it without a null
    /// check.
    /// </summary>
    private readonly IComponentContext _componentContext;

    public override string GetCode() => "OBROVIK_PROVIDER_SOURCE_CONTROL";

    public override void Load()
    {
        // Status is a success only if at least one plugin implements ISourceControlProviderPlugin.
        // Unlike the request methods, an InvalidOperationException from the context is not caught
        // here and reaches the caller.
        Status = (GetPlugins().Any()
          ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
          : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult());
    }

    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        // The passed configs are not read, so any input, empty or not, gets the same success
        // result.
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public override Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        // Every phase is a success with no work done, and any phase not listed maps to
        // COMPONENT_INSTALLED.
        APIResult result = phase switch
        {
            OBROVIKInstallationPhase.PreInstall => SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult(),
            OBROVIKInstallationPhase.Schema => SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult(),
            OBROVIKInstallationPhase.Data => SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult(),
            _ => SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult(),
        };
        return Task.FromResult(result);
    }

    public override Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        // Mirrors Install: each phase only picks a success code, and phases not listed map to
        // COMPONENT_UNINSTALLED.
        APIResult result = phase switch
        {
            OBROVIKUnInstallationPhase.PreUninstall => SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult(),
            OBROVIKUnInstallationPhase.Data => SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult(),
            OBROVIKUnInstallationPhase.Schema => SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult(),
            _ => SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult(),
        };
        return Task.FromResult(result);
    }

    public async Task<APIResult> ReadWebhook(object obj)
    {
        ReadWebhookModel? input = obj.DeserializeSingleValue<ReadWebhookModel>();
        // A payload that fails to deserialize, or one with a blank Site, is rejected before any
        // plugin lookup.
        if (input == null || string.IsNullOrWhiteSpace(input.Site))
        {
            return ErrorCodes.Get().SourceControl().WEBHOOK_EVENT_PAYLOAD_INVALID.GetAPIResult("Site is required.");
        }

        ISourceControlProviderPlugin? plugin;
        // The first plugin whose site matches case-insensitively wins, so with plugins reporting
        // "abc" and "ABC", list order decides which one gets the webhook.
        try { plugin = GetPlugins().FirstOrDefault(p => string.Equals(p.GetSite(), input.Site, StringComparison.OrdinalIgnoreCase)); } catch (InvalidOperationException) { plugin = null; }
        if (plugin == null)
        {
            return ErrorCodes.Get().SourceControl().WEBHOOK_EVENT_PAYLOAD_INVALID.GetAPIResult($"No source control plugin is installed for '{input.Site}'.");
        }

        try
        {
            // The headers are copied so the plugin can look up header names in any casing, and
            // null headers become an empty dictionary. Input keys that differ only in case, such
            // as "X-A" and "x-a", make this copy throw, and that ends in the GENERIC result below.
            Dictionary<string, string> headers = new Dictionary<string, string>(input.Headers ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            // A null payload reaches the plugin as an empty string, never as null.
            return await plugin.HandleWebhook(input.Payload ?? string.Empty, headers);
        }
        catch (TalteRexException ex)
        {
            // A TalteRexException already carries its own result. Any other exception becomes a
            // GENERIC error holding only its message.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> ReportDelivery(object obj)
    {
        ReportDeliveryModel? input = obj.DeserializeSingleValue<ReportDeliveryModel>();
        // Only ConnectionId (a non-empty Guid) and Status (non-blank) are checked here. Site is
        // checked only through the lookup below.
        if (input == null || input.ConnectionId == Guid.Empty || string.IsNullOrWhiteSpace(input.Status))
        {
            return ErrorCodes.Get().SourceControl().CONNECTION_INVALID.GetAPIResult("Site, ConnectionId and Status are required.");
        }

        ISourceControlProviderPlugin? plugin = FindPlugin(input.Site);
        if (plugin == null)
        {
            return ErrorCodes.Get().SourceControl().CONNECTION_INVALID.GetAPIResult($"No source control plugin is installed for '{input.Site}'.");
        }

        // Exceptions from the plugin are not caught here and reach the caller, unlike in
        // ReadWebhook.
        await plugin.ReportDelivery(input.ConnectionId, input.Status);
        return new APIResult { Success = true };
    }

    public async Task<APIResult> GetAccounts(object obj)
    {
        List<SourceControlAccount> accounts = new List<SourceControlAccount>();
        List<ISourceControlProviderPlugin> plugins;
        // If the context throws InvalidOperationException, the call still succeeds, with an empty
        // account list.
        try { plugins = GetPlugins(); } catch (InvalidOperationException) { plugins = new List<ISourceControlProviderPlugin>(); }

        foreach (ISourceControlProviderPlugin plugin in plugins)
        {
            try
            {
                // A plugin that throws loses only its own accounts, and the overall result stays
                // Success.
                accounts.AddRange(await plugin.GetAccounts());
            }
            catch (Exception)
            {
                // A broken plugin shouldn't hide the others.
            }
        }
        return new APIResult { Success = true, Data = accounts };
    }

    public Task<APIResult> GetSites(object obj)
    {
        List<string> sites;
        // Blank sites are dropped, exact duplicates are removed with case-sensitive equality, and
        // the rest is sorted. For example, ["b", "a", "b", ""] gives ["a", "b"], but "abc" and
        // "ABC" would both stay.
        try { sites = GetPlugins().Select(p => p.GetSite()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().OrderBy(s => s).ToList(); } catch (InvalidOperationException) { sites = new List<string>(); }
        return Task.FromResult(new APIResult { Success = true, Data = sites });
    }

    public async Task<APIResult> GetRepositories(object obj)
    {
        List<SourceControlRepositoryInfo> repositories = new List<SourceControlRepositoryInfo>();
        List<ISourceControlProviderPlugin> plugins;
        try { plugins = GetPlugins(); } catch (InvalidOperationException) { plugins = new List<ISourceControlProviderPlugin>(); }

        foreach (ISourceControlProviderPlugin plugin in plugins)
        {
            try
            {
                repositories.AddRange(await plugin.GetRepositories());
            }
            catch (Exception)
            {
                // A broken plugin shouldn't hide the others.
            }
        }
        return new APIResult { Success = true, Data = repositories };
    }

    /// <summary>
    /// Returns null both when no site matches and when the context throws
    /// InvalidOperationException.
    /// </summary>
    private ISourceControlProviderPlugin? FindPlugin(string site)
    {
        try
        {
            return GetPlugins().FirstOrDefault(p => string.Equals(p.GetSite(), site, StringComparison.OrdinalIgnoreCase));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private List<ISourceControlProviderPlugin> GetPlugins()
    {
        // OfType drops plugins that do not implement the source-control interface, and ToList
        // builds a new list on each call.
        return _componentContext.GetProviderPlugins().OfType<ISourceControlProviderPlugin>().ToList();
    }

    public SourceControlProvider(IComponentContext componentContext)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in SourceControlProvider");
    }
}
