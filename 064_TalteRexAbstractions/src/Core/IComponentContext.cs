/*
 * Declares the context a component receives. Properties group its code, environment, outbound
 * HTTP, storage, config and secrets, action dispatch, cache and realtime publishing. Methods list
 * all components, actions and extensions, expose workspace management, check provider availability
 * and fetch provider plugins and package versions.
 */
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LayeredCache;

namespace TalteRex.Abstractions.Core
{
    public interface IComponentContext
    {
        // Component's own identity.
        string ComponentCode { get; }

        // Per-installation identity and prod/dev signals.
        IComponentEnvironmentContext Environment { get; }

        // Outbound HTTP.
        IComponentHttpClient Http { get; }

        // File storage / archive extraction.
        IComponentStorageContext Storage { get; }

        // Configuration and secrets.
        IComponentConfigContext Config { get; }

        // Action dispatch.
        IComponentActionsContext Actions { get; }

        // L1/L2 cache.
        IComponentCacheContext Cache { get; }

        // Realtime publish.
        IComponentRealtimeContext Realtime { get; }

        TalteRexComponentCollection GetAllComponents();
        System.Collections.Generic.List<TalteRexComponentAction> GetAllActions();
        System.Collections.Generic.List<TalteRexComponentExtension> GetAllExtensions();
        IManageWorkspace ManageWorkspace { get; }
        /// <summary>
        /// Takes a provider category from TalteRexProviderType, for example Database, and answers
        /// with a bool.
        /// </summary>
        bool IsProviderAvailable(TalteRexProviderType providerType);
        System.Collections.Generic.List<ITalteRexPlugin> GetProviderPlugins();
        /// <summary>
        /// Returns one plugin, where GetProviderPlugins returns a list. Neither takes a provider
        /// argument, so the implementation decides which provider they refer to.
        /// </summary>
        ITalteRexPlugin GetProviderDefaultPlugin();
        /// <summary>
        /// This is the only asynchronous member here, so callers must await it to get the version
        /// list.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<PackageVersion>> GetVersions();
    }
}
