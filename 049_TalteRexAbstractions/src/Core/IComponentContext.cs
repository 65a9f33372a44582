/*
 * Gives a component one entry point to the host. It exposes the component's own code, environment,
 * HTTP, storage, config, actions, cache and realtime services. It also covers discovery of
 * components, actions, extensions and provider plugins, plus workspace management through
 * IManageWorkspace.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Core
{
  public interface IComponentContext
  {
    public string ComponentCode { get; }

    public IComponentEnvironmentContext Environment { get; }

    public IComponentHttpClient Http { get; }

    public IComponentStorageContext Storage { get; }

    public IComponentConfigContext Config { get; }

    public IComponentActionsContext Actions { get; }

    public IComponentCacheContext Cache { get; }

    public IComponentRealtimeContext Realtime { get; }

    /// <summary>Scope-bound data access. Only present from Core 1.3.0 (backward-compat).</summary>
    IComponentDataScopeContext DataScope => throw new System.NotSupportedException(
        "This core does not support data scopes (needs Abstractions Core 1.3.0).");

    public TalteRexComponentCollection GetAllComponents();

    public List<TalteRexComponentAction> GetAllActions();

    public List<TalteRexComponentExtension> GetAllExtensions();

    public IManageWorkspace ManageWorkspace { get; }

    /// <summary>
    /// Checking a provider type here first lets a caller avoid relying on the plugin lookups below.
    /// </summary>
    public bool IsProviderAvailable(TalteRexProviderType providerType);

    /// <summary>All plugins currently available for this context's provider type, as typed instances.</summary>
    public List<ITalteRexPlugin> GetProviderPlugins();

    /// <summary>The provider's default plugin instance, or null when it can't be resolved.</summary>
    public ITalteRexPlugin GetProviderDefaultPlugin();

    /// <summary>
    /// The only asynchronous lookup on this context, so callers await it.
    /// </summary>
    public Task<List<PackageVersion>> GetVersions();
  }

  /// <summary>
  /// Total, Used and Remaining are three independent settable values. Remaining is stored on its
  /// own, not computed from the other two, so keeping them consistent is up to whoever fills the
  /// object.
  /// </summary>
  public class StorageInfo
  {
    public double Total { get; set; }

    public double Used { get; set; }

    public double Remaining { get; set; }
  }
}
