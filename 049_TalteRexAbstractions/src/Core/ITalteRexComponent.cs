/*
 * Defines the contract every workspace component implements: identity, loading, status, phased
 * install and uninstall, and version updates. It also has ASP.NET Core pipeline and
 * dependency-injection hooks, plus a ready callback. The default bodies let a component skip
 * configuration handling. SaveConfiguration and TestConfiguration report success without reading
 * the values, and ConfigureServices returns the collection untouched.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Abstractions.Core
{
  public interface ITalteRexComponent
  {
    public string GetCode();

    public void Load();

    /// <summary>
    /// Gets the status of the OBROVIKComponent
    /// </summary>
    public APIResult GetStatus();

    /// <summary>
    /// Called with a phase value, so one implementation handles every step of installation and
    /// branches on phase.
    /// </summary>
    public Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user);

    public Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext);

    public bool IsRequired { get; }

    /// <summary>
    /// If currentVersion or targetVersion is omitted, the implementation receives null for it.
    /// </summary>
    public Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string targetVersion = null);

    public IApplicationBuilder ConfigureApp(IApplicationBuilder app);

    public Task OnAppReady();

    public Task<Dictionary<string, object>> GetInformation();

    public APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
      return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public APIResult TestConfiguration(Dictionary<string, object> configs)
    {
      return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
    }

    /// <summary>Optional DI hook called on every instance before build (backward-compat).</summary>
    public IServiceCollection ConfigureServices(IServiceCollection services, bool isProduction) => services;
  }
}
