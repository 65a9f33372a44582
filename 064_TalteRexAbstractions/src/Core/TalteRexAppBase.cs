/*
 * Base class that gives every ITalteRexApp member a default: a code taken from the runtime type
 * name, configuration hooks that do nothing, and install, uninstall, update and initialization
 * steps that report success without doing any work. Derived apps override only the steps they need
 * and may set the protected Status, which GetStatus returns.
 */
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Core
{
    public abstract class TalteRexAppBase : ITalteRexApp
    {
        /// <summary>
        /// The constructor starts this as an empty APIResult, so GetStatus never returns null
        /// unless a derived class assigns null.
        /// </summary>
        protected APIResult Status { get; set; }
        public TalteRexAppBase()
        {
            Status = new APIResult();
        }

        public virtual bool IsRequired => false;
        /// <summary>
        /// Uses the runtime type's simple name, so a derived class MyApp reports "MyApp" unless it
        /// overrides this.
        /// </summary>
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

        /// <summary>
        /// The phase and user dictionary are ignored here, so an override decides what each phase
        /// does.
        /// </summary>
        public virtual Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, System.Collections.Generic.Dictionary<string, object> user)
        {
            return Task.FromResult(new APIResult() { Success = true });
        }

        public virtual Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            return Task.FromResult(new APIResult() { Success = true });
        }

        public virtual APIResult SaveConfiguration(System.Collections.Generic.Dictionary<string, object> configs)
        {
            // Returns the core success result without storing configs, so an app that keeps
            // settings must override this.
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public virtual Task<APIResult> TestConfiguration(System.Collections.Generic.Dictionary<string, object> configs)
        {
            return Task.FromResult(CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult());
        }

        public virtual Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
        {
            return Task.FromResult(new APIResult() { Success = true });
        }

        public virtual Task<bool> PostInitialize()
        {
            return Task.FromResult(true);
        }

        public virtual Task OnAppReady()
        {
            return Task.CompletedTask;
        }

        public virtual Task<System.Collections.Generic.Dictionary<string, object>> GetInformation()
        {
            return Task.FromResult(new System.Collections.Generic.Dictionary<string, object>());
        }
    }
}
