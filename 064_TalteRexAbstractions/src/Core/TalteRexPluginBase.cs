/*
 * Supplies do-nothing defaults for every ITalteRexPlugin member, so a derived plugin overrides
 * only what it needs. Install, update and configuration calls report success without reading their
 * arguments. GetProvider returns an empty string, and GetCode returns the concrete class name.
 */
namespace TalteRex.Abstractions.Core;

public abstract class TalteRexPluginBase : ITalteRexPlugin
{
    /// <summary>
    /// Starts as an empty APIResult; derived plugins assign it, and GetStatus returns the current
    /// object.
    /// </summary>
    protected APIResult Status { get; set; }

    public TalteRexPluginBase()
    {
        Status = new APIResult();
    }

    public virtual string GetProvider()
    {
        // A plugin that does not override this reports an empty provider name rather than null.
        return "";
    }

    public virtual bool IsRequired => false;

    public virtual string GetCode()
    {
        return GetType().Name;
    }

    public virtual void Load()
    {

    }

    public virtual APIResult GetStatus()
    {
        return Status;
    }

    public virtual IServiceCollection ConfigureServices(IServiceCollection services, bool isProduction)
    {
        return services;
    }

    public virtual IApplicationBuilder ConfigureApp(IApplicationBuilder app)
    {
        return app;
    }

    public virtual Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
    {
        return Task.FromResult(new APIResult { Success = true });
    }


    public virtual Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        return Task.FromResult(new APIResult { Success = true });
    }

    public virtual Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
    {
        return Task.FromResult(new APIResult { Success = true });
    }

    public virtual APIResult SaveConfiguration(Dictionary<string, object>? configs)
    {
        // configs is not read, and the success result comes back even for null, so an override
        // must do any storing itself.
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public virtual Task<APIResult> TestConfiguration(Dictionary<string, object>? configs)
    {
        return Task.FromResult(SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult());
    }

    public virtual Task OnAppReady()
    {
        return Task.CompletedTask;
    }

    public virtual Task<Dictionary<string, object>> GetInformation()
    {
        return Task.FromResult(new Dictionary<string, object>());
    }
}
