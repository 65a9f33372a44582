/*
 * Registers the workspace server's shared singletons, then turns the component manifest collection
 * into DI registrations and MVC application parts. LoadComponents loads the core first, then
 * plugins, providers and apps. Each loader resolves the component's assembly and main type, loads
 * its declared dependencies through LoadDependencies, adds controller assemblies to MVC, and
 * registers a singleton factory that creates the instance and records it in IComponentRegistry on
 * first resolution. Three HashSets of codes are shared across the recursion so no component is
 * registered twice. ConfigureTalteRexServices is a separate second pass that lets each component
 * register its own services.
 */
using System.Reflection;
using System.Security;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Core;
using TalteRex.Core.Enums;
using TalteRex.Core.Filters;
using TalteRex.Core.Helpers;
using TalteRex.Core.Interfaces;
using TalteRex.Core.Internal;
using TalteRex.Core.Models;
using TalteRex.Core.Protocols;
using TalteRex.Core.Stores;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
namespace TalteRex;
public static class TalteRexHost
{
  /// <summary>
  /// Order matters here: the shared singletons are registered before any component, and the
  /// permission lookups are wired before any loader runs. Core failures propagate and stop startup,
  /// while plugin, provider and app failures go through LoadComponentOrSkip.
  /// </summary>
  private static void LoadComponents(IServiceCollection services, IMvcBuilder mvcBuilder)
  {
    // Registers the collection itself as a singleton, so code resolved later can reach this same
    // IServiceCollection instance.
    services.AddSingleton(services);

    // Early singletons (must be registered before any IServiceProvider is built)
    services.AddSingleton(sp => new ComponentConfigStore(sp));
    services.AddSingleton(sp => new ComponentSecretStore(sp));

    // Initialize ComponentRegistry first (needed by all components)
    services.AddSingleton<IComponentRegistry, ComponentRegistry>();

    // Register SSE event channel for controllers to push events
    services.AddSingleton<SseEventChannel>();

    // Register WebSocket hub for bidirectional communication
    services.AddSingleton<WebSocketHub>();

    // Register core action dispatcher first - this is the central dispatcher for all action invocations
    services.AddSingleton<ICoreActionDispatcher, CoreActionDispatcher>();

    // Register action binding registry and invoker for custom HTTP route bindings
    services.AddSingleton<IActionBindingRegistry, ActionBindingRegistry>();
    services.AddSingleton<ActionBindingInvoker>();
    services.AddSingleton<ActionBindingResponseWriter>();

    // Convention-based inbound webhook registry
    services.AddSingleton<IWebhookRegistry, WebhookRegistry>();

    // Convention-based outbound webhook dispatcher.
#pragma warning disable CS8632
    services.AddSingleton<WebhookDispatcher>();
#pragma warning restore CS8632

    // Environment snapshot loaded from the hosting environment.
    services.AddSingleton(sp =>
    {
      IWebHostEnvironment env = sp.GetRequiredService<IWebHostEnvironment>();
      // The snapshot is registered under Load's return type, and the entitlements factory below
      // resolves it as TalteRexEnvironmentSnapshot. Both are built lazily on first resolution, not
      // here.
      return TalteRexEnvironmentLoader.Load(env);
    });
    services.AddSingleton<ITalteRexContext, TalteRexContext>();

    // Entitlements are resolved from the environment snapshot.
    services.AddSingleton<IHWSEntitlements>(sp =>
    {
      var workspaceContextSnapshot = sp.GetRequiredService<TalteRexEnvironmentSnapshot>();
      return new OBROVIKEntitlements(
           workspaceContextSnapshot,
           sp);
    });

    // The collection can be null, and every list below then falls back to empty. In that case only
    // the core is attempted.
    TalteRexComponentCollection? components = TalteRexComponentsHelper.GetComponentsCollection();

    // Wire implemented provider lookup before any component initialization
    ComponentPermissionsLookup.Initialize(code =>
      ComponentCollectionHelper.GetAllComponents()
          .FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase))?.Permissions);
    // Both lookups are delegates evaluated when called, not snapshots taken now. The first
    // searches all components via ComponentCollectionHelper; this one searches only the plugin
    // list and returns that plugin's Provider. Codes match case-insensitively, so "abc" finds a
    // plugin coded "ABC", and no match yields null.
    ComponentPermissionsLookup.InitializeImplementedProvider(code =>
      (components?.Plugins ?? [])
          .FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase))?.Provider);

    List<TalteRexComponentPackage> plugins = components?.Plugins ?? [];
    List<TalteRexComponentPackage> providers = components?.Providers ?? [];

    // Unlike the lookups above, this is an exact, case-sensitive match on the code. It runs on the
    // manifest list, before the provider has been loaded or found compatible.
    if (providers.Any(p => p.Code == "OBROVIK_PROVIDER_BACKGROUND_JOBS"))
    {
      services.AddSingleton<IBackgroundJobComponentContextResolver, BackgroundJobComponentContextResolver>();
    }
    List<TalteRexComponentPackage> apps = components?.Apps ?? [];
    // When the collection or its Core entry is null, an empty package is used instead, so core
    // loading is always attempted.
    TalteRexComponentPackage? core = components?.Core ?? new TalteRexComponentPackage();
    // These sets hold codes already registered and are shared by reference with every loader and
    // with LoadDependencies' recursion. A code is added only after its registration steps all
    // succeeded.
    HashSet<string> loadedPlugins = [];
    HashSet<string> loadedProviders = [];
    HashSet<string> loadedApps = [];
    if (core != null)
    {
      // This call is not wrapped in LoadComponentOrSkip, so any core failure propagates out of
      // AddTalteRex.
      LoadCoreWithDependencies(services, core, loadedPlugins, loadedProviders, mvcBuilder);
    }
    foreach (TalteRexComponentPackage plugin in plugins)
    {
      // Skips plugins already registered as another component's dependency. Example: for the list
      // [B, A] where B depends on A, loading B first loads A and leaves {A, B}, so A is skipped
      // here.
      if (loadedPlugins.Contains(plugin.Code)) continue;
      LoadComponentOrSkip(plugin, () => LoadPluginWithDependencies(services, plugin, loadedPlugins, loadedProviders, mvcBuilder));
    }
    foreach (TalteRexComponentPackage provider in providers)
    {
      if (loadedProviders.Contains(provider.Code)) continue;
      LoadComponentOrSkip(provider, () => LoadProviderWithDependencies(services, provider, loadedProviders, loadedPlugins, mvcBuilder));
    }
    foreach (TalteRexComponentPackage app in apps)
    {
      // Only LoadAppWithDependencies fills loadedApps, because apps are never loaded as
      // dependencies. This skip therefore only catches a repeated app code in the list.
      if (loadedApps.Contains(app.Code)) continue;
      LoadComponentOrSkip(app, () => LoadAppWithDependencies(services, app, loadedApps, loadedPlugins, loadedProviders, mvcBuilder));
    }

    // Adds UserContextFilter as a global MVC filter, so it runs for every controller action,
    // including those from component assemblies.
    mvcBuilder.AddMvcOptions(options => options.Filters.Add(new UserContextFilter()));
  }

  /// <summary>
  /// Runs a loader and swallows only exceptions in which AbstractionsCompatibility.FindLoadFailure
  /// finds a load failure; all other exceptions propagate to the caller. A skipped component's code
  /// is never added to a loaded set, so a later dependent that requires it will try it again and
  /// fail again.
  /// </summary>
  private static void LoadComponentOrSkip(TalteRexComponentPackage component, Action load)
  {
    try
    {
      load();
    }
    catch (Exception exception) when (AbstractionsCompatibility.FindLoadFailure(exception) is Exception loadFailure)
    {
      Console.WriteLine($"[SKIPPED] {component.Code} was not loaded: {AbstractionsCompatibility.DescribeLoadFailure(loadFailure)}");
    }
  }

  /// <summary>
  /// Unlike the other loaders, this runs no compatibility check and loads no dependencies. The
  /// core's declared dependencies are only recorded in its ComponentContextInfo.
  /// </summary>
  private static void LoadCoreWithDependencies(
      IServiceCollection services,
      TalteRexComponentPackage corePackage,
      HashSet<string> loadedPlugins,
  HashSet<string> loadedProviders, IMvcBuilder mvcBuilder)
  {
    Assembly? coreAssembly = ComponentAssemblyHelper.GetComponentAssembly(corePackage?.AssemblyName ?? "", corePackage?.Code ?? "");
    Type? coreType = coreAssembly?.GetType(corePackage?.MainFile ?? "");
    if (coreType != null && corePackage != null)
    {
      // The factory runs on the first resolution of ITalteRexCore, not at startup. Only then is the
      // instance created and registered in IComponentRegistry.
      services.AddSingleton<ITalteRexCore>(serviceProvider =>
    {
      IComponentRegistry registry = serviceProvider.GetRequiredService<IComponentRegistry>();
      IHWSEntitlements entitlements = serviceProvider.GetRequiredService<IHWSEntitlements>();
      ITalteRexContext workspaceContext = serviceProvider.GetRequiredService<ITalteRexContext>();
      ICoreActionDispatcher coreActionDispatcher = serviceProvider.GetRequiredService<ICoreActionDispatcher>();

      // The core gets the single allowed config key entry "*", where providers pass their
      // manifest's ALLOWED_CONFIG_KEYS. The same service provider is passed for both provider
      // arguments.
      ComponentContext coreServices = new(corePackage.Code, ["*"], corePackage.Permissions, serviceProvider, serviceProvider, coreActionDispatcher, entitlements, workspaceContext);

      // ActivatorUtilities resolves the remaining constructor arguments from the container and
      // hands coreServices to the parameter of its type. The cast throws InvalidCastException if
      // the main type does not implement ITalteRexCore.
      ITalteRexCore? coreInstance = (ITalteRexCore)ActivatorUtilities.CreateInstance(serviceProvider, coreType!, coreServices);

      if (coreInstance != null)
      {
        ComponentContextInfo coreInfo = new()
        {
          Code = corePackage.Code,
          Name = corePackage.Name,
          Type = ComponentType.Core,
          Assembly = coreAssembly,
          ServiceProvider = serviceProvider,
          Package = corePackage,
          ComponentInstance = coreInstance,
          ComponentContext = coreServices,
          LoadedAt = DateTime.UtcNow,
          Status = ComponentStatus.Active,
          Actions = TalteRexComponentsHelper.LoadActionsFromManifest(corePackage),
          Dependencies = TalteRexComponentsHelper.GetDependencyCodes(corePackage),
          Extensions = TalteRexComponentsHelper.LoadExtensionsFromManifest(corePackage)
        };

        registry.RegisterComponent(coreInfo);
        return coreInstance;
      }
      throw new SecurityException("Failed to create core instance");
    });

      // Controllers are added immediately at startup, independently of the lazy factory above, so
      // their routes exist before the core instance does.
      if (coreAssembly != null && ComponentAssemblyHelper.AssemblyHasControllers(coreAssembly))
      {
        try
        {
          // Trigger type resolution so broken references surface at load time.
          Type[] coreTypes = coreAssembly.GetTypes();
          if (coreTypes.Length > 0)
          {
            AssemblyPart coreAssemblyPart = new(coreAssembly);
            mvcBuilder.ConfigureApplicationPartManager(apm => apm.ApplicationParts.Add(coreAssemblyPart));

          }
        }
        catch (ReflectionTypeLoadException ex)
        {
          // Rethrown carrying only the original message; the per-type loader exceptions are not
          // passed along.
          throw new InvalidCastException(ex.Message);
        }
      }
    }
    else
    {
      throw new InvalidOperationException("Core type not found");
    }
  }


  /// <summary>
  /// The steps run in this order: resolve the assembly, check compatibility, load dependencies, add
  /// controllers, register the factory, mark the plugin loaded. Dependencies come first, so their
  /// registrations precede this plugin's.
  /// </summary>
  private static void LoadPluginWithDependencies(
      IServiceCollection services,
      TalteRexComponentPackage plugin,
      HashSet<string> loadedPlugins,
  HashSet<string> loadedProviders,
  IMvcBuilder mvcBuilder)
  {
    Assembly? pluginAssembly = ComponentAssemblyHelper.GetComponentAssembly(plugin.AssemblyName, plugin.Code);
    // Runs before the type lookup, so an incompatible assembly stops loading before anything is
    // registered for it.
    AbstractionsCompatibility.EnsureCompatible(plugin, pluginAssembly);
    Type? pluginType = pluginAssembly?.GetType(plugin.MainFile);

    if (pluginType != null && plugin != null)
    {
      // Held as loaded while its dependencies load, so a dependency cycle ends here.
      loadedPlugins.Add(plugin.Code);
      try
      {
        LoadDependencies(services, plugin, loadedPlugins, loadedProviders, mvcBuilder);
      }
      finally
      {
        loadedPlugins.Remove(plugin.Code);
      }

      // Add controllers if present
      if (pluginAssembly != null && ComponentAssemblyHelper.AssemblyHasControllers(pluginAssembly))
      {
        try
        {
          // Trigger type resolution so a broken reference surfaces here, not deep in MVC.
          Type[] pluginTypes = pluginAssembly.GetTypes();
          if (pluginTypes.Length > 0)
          {
            AssemblyPart assemblyPart = new(pluginAssembly);
            mvcBuilder.ConfigureApplicationPartManager(apm => apm.ApplicationParts.Add(assemblyPart));
          }
        }
        catch (ReflectionTypeLoadException ex)
        {
          throw new Exception("Load Plugins failed", ex);
        }
      }

      // Register create function for this plugin only
      services.AddSingleton<ITalteRexPlugin>(serviceProvider =>
      {
        // Each plugin adds one more ITalteRexPlugin registration. Resolving
        // IEnumerable<ITalteRexPlugin> runs every factory, while resolving a single ITalteRexPlugin
        // returns the last one registered.
        IComponentRegistry registry = serviceProvider.GetRequiredService<IComponentRegistry>();
        ICoreActionDispatcher coreActionDispatcher = serviceProvider.GetRequiredService<ICoreActionDispatcher>();
        IHWSEntitlements entitlements = serviceProvider.GetRequiredService<IHWSEntitlements>();
        ITalteRexContext workspaceContext = serviceProvider.GetRequiredService<ITalteRexContext>();

        // Build component info and instantiate
        ComponentContextInfo componentInfo = ComponentServiceHelper.BuildComponentContextInfo(
            serviceProvider,
            pluginAssembly!,
            pluginType!,
            plugin!,
            coreActionDispatcher,
            ComponentType.Plugin,
            entitlements,
            workspaceContext);

        if (componentInfo.ComponentInstance != null && componentInfo.ComponentInstance is not ITalteRexPlugin)
        {
          throw new InvalidCastException($"Plugin {plugin!.Code} does not implement ITalteRexPlugin");
        }

        // The info is registered before the null check, so the registry records the component even
        // when no instance was created.
        registry.RegisterComponent(componentInfo);

        if (componentInfo.ComponentInstance == null)
        {
          throw new SecurityException($"Failed to create plugin instance for plugin {plugin!.Code}");
        }

        return (ITalteRexPlugin)componentInfo.ComponentInstance;
      });

      // The plugin is marked only after every step above succeeded. An exception leaves the code
      // absent, so a later dependent can retry this plugin.
      loadedPlugins.Add(plugin!.Code);
    }
    else
    {
      throw new InvalidOperationException("Plugin type not found");
    }
  }

  /// <summary>
  /// Follows the same sequence as the plugin loader, but builds the ComponentContext and
  /// ComponentContextInfo inline instead of using ComponentServiceHelper.
  /// </summary>
  private static void LoadProviderWithDependencies(
      IServiceCollection services,
      TalteRexComponentPackage provider,
      HashSet<string> loadedProviders,
      HashSet<string> loadedPlugins,
      IMvcBuilder mvcBuilder)
  {
    Assembly? providerAssembly = ComponentAssemblyHelper.GetComponentAssembly(provider.AssemblyName, provider.Code);
    AbstractionsCompatibility.EnsureCompatible(provider, providerAssembly);
    Type? providerType = providerAssembly?.GetType(provider.MainFile);

    if (providerType != null && provider != null)
    {
      LoadDependencies(services, provider, loadedPlugins, loadedProviders, mvcBuilder);

      // Add controllers if present
      if (providerAssembly != null && ComponentAssemblyHelper.AssemblyHasControllers(providerAssembly))
      {
        try
        {
          // Trigger type resolution so a broken reference surfaces here, not deep in MVC.
          Type[] providerTypes = providerAssembly.GetTypes();
          if (providerTypes.Length > 0)
          {
            AssemblyPart assemblyPart = new(providerAssembly);
            mvcBuilder.ConfigureApplicationPartManager(apm => apm.ApplicationParts.Add(assemblyPart));
          }
        }
        catch (ReflectionTypeLoadException ex)
        {

          throw new Exception($"Exception:", ex);
        }
      }

      // Register create function for this provider only
      services.AddSingleton<ITalteRexProvider>(serviceProvider =>
      {
        // Each provider adds another ITalteRexProvider registration. The instance is created and
        // registered in IComponentRegistry only when this factory first runs.
        IComponentRegistry registry = serviceProvider.GetRequiredService<IComponentRegistry>();
        ICoreActionDispatcher coreActionDispatcher = serviceProvider.GetRequiredService<ICoreActionDispatcher>();
        ITalteRexContext workspaceContext = serviceProvider.GetRequiredService<ITalteRexContext>();

        // A manifest without permissions yields an empty key list here and default permissions
        // below.
        List<string> configAllowedKeys = provider.Permissions?.ALLOWED_CONFIG_KEYS ?? [];
        IHWSEntitlements entitlements = serviceProvider.GetRequiredService<IHWSEntitlements>();
        // Create minimal ComponentContext for dependency injection
        ComponentContext providerService = new ComponentContext(
            provider.Code,
            configAllowedKeys, // allowed config keys
                    provider?.Permissions ?? new TalteRexComponentPermissions(),
            serviceProvider,
            serviceProvider,
            coreActionDispatcher,
            entitlements,
            workspaceContext);

        ITalteRexProvider providerInstance = (ITalteRexProvider)ActivatorUtilities.CreateInstance(serviceProvider, providerType!, providerService);

        ComponentContextInfo providerInfo = new()
        {
          Code = provider!.Code,
          Name = provider.Name,
          Type = ComponentType.Provider,
          Assembly = providerAssembly,
          ServiceProvider = serviceProvider,
          Package = provider,
          ComponentInstance = providerInstance,
          ComponentContext = providerService,
          LoadedAt = DateTime.UtcNow,
          Status = ComponentStatus.Active,
          Actions = TalteRexComponentsHelper.LoadActionsFromManifest(provider),
          Dependencies = TalteRexComponentsHelper.GetDependencyCodes(provider),
          Extensions = TalteRexComponentsHelper.LoadExtensionsFromManifest(provider)
        };

        registry.RegisterComponent(providerInfo);

        return providerInstance;
      });

      loadedProviders.Add(provider.Code);
    }
    else
    {
      // A missing assembly or main type is reported as INVALID_PROVIDER_CONFIGURATION. The app
      // loader reports INVALID_APP_CONFIGURATION the same way.
      throw new TalteRexException(ErrorCodes.Get().Core().INVALID_PROVIDER_CONFIGURATION, null);
    }
  }

  /// <summary>
  /// Loads an app component with its dependencies.
  /// </summary>
  private static void LoadAppWithDependencies(
      IServiceCollection services,
      TalteRexComponentPackage app,
      HashSet<string> loadedApps,
      HashSet<string> loadedPlugins,
      HashSet<string> loadedProviders,
      IMvcBuilder mvcBuilder)
  {
    Assembly? appAssembly = ComponentAssemblyHelper.GetComponentAssembly(app.AssemblyName, app.Code);
    AbstractionsCompatibility.EnsureCompatible(app, appAssembly);

    Type? appType = appAssembly?.GetType(app.MainFile);


    if (appType != null && app != null)
    {
      LoadDependencies(services, app, loadedPlugins, loadedProviders, mvcBuilder);

      // Add controllers if present
      if (appAssembly != null && ComponentAssemblyHelper.AssemblyHasControllers(appAssembly))
      {
        try
        {
          // Trigger type resolution so a broken reference surfaces here, not deep in MVC.
          Type[] appTypes = appAssembly.GetTypes();
          if (appTypes.Length > 0)
          {
            AssemblyPart assemblyPart = new(appAssembly);
            mvcBuilder.ConfigureApplicationPartManager(apm => apm.ApplicationParts.Add(assemblyPart));
          }
        }
        catch (ReflectionTypeLoadException ex)
        {
          throw new Exception("Apps loading failed", ex);
        }
      }

      // Apps resolve through ITalteRexApp. The cast below throws InvalidCastException if the
      // created instance does not implement it.
      services.AddSingleton<ITalteRexApp>(serviceProvider =>
      {
        IComponentRegistry registry = serviceProvider.GetRequiredService<IComponentRegistry>();
        ICoreActionDispatcher coreActionDispatcher = serviceProvider.GetRequiredService<ICoreActionDispatcher>();
        IHWSEntitlements entitlements = serviceProvider.GetRequiredService<IHWSEntitlements>();
        ITalteRexContext workspaceContext = serviceProvider.GetRequiredService<ITalteRexContext>();
        // Build component info and instantiate
        ComponentContextInfo componentInfo = ComponentServiceHelper.BuildComponentContextInfo(
            serviceProvider,
            appAssembly!,
            appType,
            app,
            coreActionDispatcher,
            ComponentType.App,
            entitlements,
            workspaceContext);

        registry.RegisterComponent(componentInfo);

        if (componentInfo.ComponentInstance == null)
        {
          throw new SecurityException($"Failed to create app instance for app {app.Code}");
        }

        return (ITalteRexApp)componentInfo.ComponentInstance;
      });

      // Only this loader fills loadedApps, because LoadDependencies never pulls in apps.
      loadedApps.Add(app.Code);
    }
    else
    {
      throw new TalteRexException(ErrorCodes.Get().Core().INVALID_APP_CONFIGURATION, null);
    }
  }
  /// <summary>
  /// Recursively loads what the component's manifest depends on, sharing the same loaded sets so a
  /// dependency reached through several paths is registered once. Mandatory dependencies load
  /// first, and any failure propagates to the caller. Optional ones go through LoadComponentOrSkip,
  /// and missing ones are ignored. Codes are matched case-sensitively here.
  /// </summary>
  private static void LoadDependencies(IServiceCollection services,
                                                   TalteRexComponentPackage? component,
                                                                                                                                               HashSet<string> loadedPlugins,
                                                                                                                               HashSet<string> loadedProviders,
                                                                                                                                               IMvcBuilder mvcBuilder)
  {
    // A null component, or one with no dependency section, needs nothing loaded.
    if (component?.Dependencies == null) return;

    // For PROVIDER components, ONLY load providers (not plugins).
    bool isProvider = string.Equals(component.Info?.Type, "PROVIDER", StringComparison.OrdinalIgnoreCase);

    // Load mandatory dependencies — failure here is fatal
    if (component.Dependencies.Mandatory != null)
    {
      // Providers never pull in plugins, whatever their manifest lists. The test reads Info.Type
      // from the manifest, compared case-insensitively, not which loader called this method.
      if (!isProvider)
      {
        foreach (TalteRexComponentDependencyReference dependency in component.Dependencies.Mandatory.Plugins ?? [])
        {
          if (!loadedPlugins.Contains(dependency.Code))
          {
            TalteRexComponentPackage? dependencyComponent = TalteRexComponentsHelper.GetComponentsCollection().Plugins?.FirstOrDefault(p => p.Code == dependency.Code);
            if (dependencyComponent != null)
            {
              LoadPluginWithDependencies(services, dependencyComponent, loadedPlugins, loadedProviders, mvcBuilder);
            }
            else
            {
              // A mandatory code absent from the collection stops this component. The exception
              // leaves it unmarked and propagates to whatever is loading it.
              throw new SecurityException($"Mandatory plugin dependency '{dependency.Code}' not found for component '{component.Code}'");
            }
          }
        }
      }

      // Provider dependencies are followed for every component type, including providers
      // themselves.
      foreach (TalteRexComponentDependencyReference dependency in component.Dependencies.Mandatory.Providers ?? [])
      {
        if (!loadedProviders.Contains(dependency.Code))
        {
          TalteRexComponentPackage? dependencyComponent = TalteRexComponentsHelper.GetComponentsCollection().Providers?.FirstOrDefault(p => p.Code == dependency.Code);
          if (dependencyComponent != null)
          {
            LoadProviderWithDependencies(services, dependencyComponent, loadedProviders, loadedPlugins, mvcBuilder);
          }
          else
          {
            throw new SecurityException($"Mandatory provider dependency '{dependency.Code}' not found for component '{component.Code}'");
          }
        }
      }
    }

    // Load optional dependencies — incompatible ones are skipped
    if (component.Dependencies.Optional != null)
    {
      if (!isProvider)
      {
        foreach (TalteRexComponentDependencyReference dependency in component.Dependencies.Optional.Plugins ?? [])
        {
          if (!loadedPlugins.Contains(dependency.Code))
          {
            TalteRexComponentPackage? pluginPackage = TalteRexComponentsHelper.GetComponentsCollection().Plugins?.FirstOrDefault(p => p.Code == dependency.Code);
            if (pluginPackage != null)
            {
              // Optional plugins that fail to load are logged and skipped, and this component
              // keeps loading without them.
              LoadComponentOrSkip(pluginPackage, () => LoadPluginWithDependencies(services, pluginPackage, loadedPlugins, loadedProviders, mvcBuilder));
            }
          }
        }
      }

      foreach (TalteRexComponentDependencyReference dependency in component.Dependencies.Optional.Providers ?? [])
      {
        if (!loadedProviders.Contains(dependency.Code))
        {
          TalteRexComponentPackage? providerPackage = TalteRexComponentsHelper.GetComponentsCollection().Providers?.FirstOrDefault(p => p.Code == dependency.Code);
          if (providerPackage != null)
          {
            LoadComponentOrSkip(providerPackage, () => LoadProviderWithDependencies(services, providerPackage, loadedProviders, loadedPlugins, mvcBuilder));
          }
        }
      }
    }
  }

  /// <summary>
  /// AddTalteRex calls this after all components are registered; it only writes a start message.
  /// </summary>
  public static void Initialize()
  {
    Console.WriteLine($"Starting {"TalteRex"}");
  }

  /// <summary>
  /// Configures services for a component by calling its static ConfigureServices method if available
  /// </summary>
  /// <param name="component">The component package containing assembly and type information</param>
  /// <param name="services">The service collection to register services into</param>
  /// <returns>The service collection for chaining</returns>
  private static IServiceCollection ConfigureServiceForComponent(
      TalteRexComponentPackage component,
      IServiceCollection services)
  {
    // Compatibility is checked only when an assembly was found. A null assembly skips the check
    // and falls through to the type lookup.
    try
    {
      Assembly? componentAssembly = ComponentAssemblyHelper.GetComponentAssembly(component.AssemblyName, component.Code);
      string? incompatibility = componentAssembly is null ? null : AbstractionsCompatibility.GetIncompatibilityReason(componentAssembly);
      if (incompatibility is not null)
      {
        Console.WriteLine($"[SKIPPED] ConfigureServices for {component.Code}: {incompatibility}");
        return services;
      }

      Type? componentType = ComponentAssemblyHelper.GetComponentTypeFromAssembly(component.AssemblyName, component.MainFile, component.Code);

      // Try to find and invoke the static ConfigureServices method
      if (componentType != null)
      {
        // A public ConfigureServices(IServiceCollection, bool) qualifies, static or the instance
        // form the component base classes declare. Other overloads are reported as not found.
        MethodInfo? configureServicesMethod = componentType.GetMethod(
            "ConfigureServices",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance,
            null,
            [typeof(IServiceCollection), typeof(bool)],
            null);

        if (configureServicesMethod == null)
        {
          Console.WriteLine($"[WARNING] ConfigureServices method NOT found for {component.Code}");
          return services;
        }

        Console.WriteLine($"[METHOD FOUND] ConfigureServices");

        string? environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        // Reads the environment variable directly rather than the host environment. An unset
        // variable, or any value other than Production in any casing, passes false.
        bool isProduction = string.Equals(environmentName, "Production", StringComparison.OrdinalIgnoreCase);

        // Invoke the ConfigureServices method
        Console.WriteLine($"[INVOKE] Calling ConfigureServices for {component.Code}");
        // Invoke wraps exceptions thrown inside ConfigureServices in TargetInvocationException.
        // Those reach the general handler below, are logged, and do not stop other components.
        // The instance form runs on an instance made without a constructor: the component's
        // context does not exist before the service provider is built.
        configureServicesMethod.Invoke(configureServicesMethod.IsStatic ? null : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(componentType), [services, isProduction]);
        Console.WriteLine($"[SUCCESS] ConfigureServices completed for {component.Code}");
        return services;
      }
    }
    catch (InvalidOperationException)
    {
      // An InvalidOperationException from the lookup steps is rethrown, and
      // ConfigureTalteRexServices then logs it and moves on.
      throw;
    }
    catch (Exception ex)
    {
      Console.WriteLine($"[ERROR] ConfigureServices failed for {component.Code}");
      Console.WriteLine(ex);
      // Continue with other components even if one fails
    }

    return services; // Return unchanged if no ConfigureServices method found
  }
  /// <summary>
  /// Main extension method for adding TalteRex services to the service collection.
  /// Loads core, plugins, providers, and apps from the component collection.
  /// </summary>
  /// <param name="services">The service collection to register services into</param>
  /// <param name="mvcBuilder">The MVC builder to add controllers to</param>
  /// <returns>The service collection for chaining</returns>
  public static IServiceCollection AddTalteRex(
       this IServiceCollection services, IMvcBuilder mvcBuilder)
  {

    // Registers everything, including the lazy component factories. No component instance exists
    // until the built provider resolves it.
    LoadComponents(services, mvcBuilder);

    Initialize();

    return services;
  }

  /// <summary>
  /// Configures services for all registered components that have ConfigureServices methods.
  /// This must be called AFTER AddTalteRex and BEFORE BuildServiceProvider.
  /// </summary>
  /// <param name="services">The service collection</param>
  /// <returns>The service collection for chaining</returns>
  public static IServiceCollection ConfigureTalteRexServices(this IServiceCollection services)
  {
    // Reads the collection again instead of reusing LoadComponents' results, so it also reaches
    // components that were skipped during loading. Each is rechecked for compatibility in
    // ConfigureServiceForComponent.
    TalteRexComponentCollection collection = TalteRexComponentsHelper.GetComponentsCollection();   
    List<TalteRexComponentPackage> allComponents = [];


    // Collect all components: core, providers, plugins, apps
    if (collection != null)
    {
      if (collection.Core != null)
      {
        allComponents.Add(collection.Core);
      }

      if (collection.Providers != null && collection.Providers.Count > 0)
      {
        // The order here is core, providers, plugins, apps, unlike LoadComponents where plugins
        // come before providers. When two components register the same service type, the later
        // registration wins when a single instance is resolved.
        allComponents.AddRange(collection.Providers);
      }

      if (collection.Plugins != null && collection.Plugins.Count > 0)
      {
        allComponents.AddRange(collection.Plugins);
      }

      if (collection.Apps != null && collection.Apps.Count > 0)
      {
        allComponents.AddRange(collection.Apps);
      }
    }

    // Call ConfigureServices for each component that has the method
    HashSet<string> processedComponents = [];

    foreach (TalteRexComponentPackage component in allComponents)
    {
      // Codes are deduplicated, so a code listed in two categories runs once. A component whose
      // call threw is not recorded, so a repeat of its code would be tried again.
      if (processedComponents.Contains(component.Code))
        continue;

      try
      {
        ConfigureServiceForComponent(component, services);
        processedComponents.Add(component.Code);
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[ERROR] Failed to load component: {component.Code}");
        Console.WriteLine(ex);
        // Continue with other components even if one fails
      }
    }

    return services;
  }
}
