/*
 * Contract for a component: a code, loading, status, phased install and uninstall, version
 * updates, app and service configuration, a ready hook and an information query. Only
 * SaveConfiguration, TestConfiguration and ConfigureServices have default bodies, so implementers
 * that skip them report success or leave the service collection unchanged.
 */
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Abstractions.Core;

public interface ITalteRexComponent
{
    bool IsRequired { get; }
    string GetCode();
    void Load();
    APIResult GetStatus();
    Task<APIResult> Install(
        OBROVIKInstallationPhase phase,
        IComponentContext componentContext,
        Dictionary<string, object> user
    );
    Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext);
    Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null);
    IApplicationBuilder ConfigureApp(IApplicationBuilder app);
    Task OnAppReady();


    Task<Dictionary<string, object>?> GetInformation();

    /// <summary>
    /// The default ignores configs entirely and returns the core success code; it is reachable only
    /// through an ITalteRexComponent reference.
    /// </summary>
    APIResult SaveConfiguration(Dictionary<string, object>? configs)
    {
        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }
    APIResult TestConfiguration(Dictionary<string, object>? configs)
    {
        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
    }

    IServiceCollection ConfigureServices(IServiceCollection services, bool isProduction)
    {
        return services;
    }
}
