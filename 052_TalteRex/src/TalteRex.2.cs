using System.Reflection;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Filters;
using TalteRex.Core;
using TalteRex.Core.Enums;
using TalteRex.Core.Interfaces;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Core.Internal;
using TalteRex.Core.Models;
using TalteRex.Core.Stores;
using TalteRex.Core.Protocols;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using TalteRex.Core.Helpers;

namespace TalteRex;

public static class TalteRex
{
    /// <summary>
    /// Runs once at startup to register shared services and then every component from the manifest.
    /// Component singletons are only factories here: each instance is created and added to
    /// IComponentRegistry the first time its service is resolved, not while this method runs.
    /// </summary>
    private static void LoadComponents(IServiceCollection services, IMvcBuilder mvcBuilder)
    {
        // Register IServiceCollection itself so modules can inject it
        services.AddSingleton<IServiceCollection>(services);

        // Register ComponentConfigStore with the ServiceProvider
        services.AddSingleton(sp => new ComponentConfigStore(sp));

        // Register ComponentSecretStore with the ServiceProvider
        services.AddSingleton(sp => new ComponentSecretStore(sp));

        // Register the component registry to store ComponentContext instances
        services.AddSingleton<IComponentRegistry, ComponentRegistry>();
        // Register SSE event channel for app-registered server-sent event streams
        services.AddSingleton<SseEventChannel>();
        // Every component context built below resolves this dispatcher, so it must stay registered
        // before any component is resolved.
        services.AddSingleton<ICoreActionDispatcher, CoreActionDispatcher>();

        // SDUI action binding registry and invoker
        services.AddSingleton<IActionBindingRegistry, ActionBindingRegistry>();
        services.AddSingleton<ActionBindingInvoker>();
        services.AddSingleton<ActionBindingResponseWriter>();

        // Outbound webhook registry and dispatcher
        services.AddSingleton<IWebhookRegistry, WebhookRegistry>();
        services.AddSingleton<WebhookDispatcher>();

        // The environment snapshot is built lazily on first resolve from IWebHostEnvironment, so
        // it reflects the hosting environment rather than anything read during registration.
        services.AddSingleton(sp =>
        {
            var env = sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>();
            return TalteRexEnvironmentLoader.Load(env);
        });

        services.AddSingleton<ITalteRexContext, TalteRexContext>();
        // Entitlements depend on the environment snapshot above, and every component factory
        // resolves them, so both must be registered as singletons.
        services.AddSingleton<IHWSEntitlements>(sp =>
        {
            var env = sp.GetRequiredService<TalteRexEnvironmentSnapshot>();
            return new OBROVIKEntitlements(
                env
            );
        });

        // Read the component collection from the manifest
        var collection = TalteRexComponentsHelper.GetComponentsCollection();
        
        // Initialize ComponentPermissionsLookup with a function that gets permissions from config
        ComponentPermissionsLookup.Initialize((componentCode) =>
        {
            // The component list is read again on every permission lookup. Codes match
            // case-insensitively, and the lambda returns null when no component has the code or
            // the match has no permissions.
            var allComponents = ComponentCollectionHelper.GetAllComponents();
            var component = allComponents.FirstOrDefault(c => string.Equals(c.Code, componentCode, StringComparison.OrdinalIgnoreCase));
            return component?.Permissions;
        });
        
        // Ensure we have valid lists for plugins, providers, and apps
        var plugins = collection?.Plugins ?? new List<TalteRexComponentPackage>();
        var providers = collection?.Providers ?? new List<TalteRexComponentPackage>();

        // Conditionally register IBackgroundJobComponentContextResolver when the
        // Background Jobs provider is declared as a workspace dependency.
        if (providers.Any(p => p.Code == "OBROVIK_PROVIDER_BACKGROUND_JOBS"))
        {
            services.AddSingleton<IBackgroundJobComponentContextResolver, BackgroundJobComponentContextResolver>();
        }

        var apps = collection?.Apps ?? new List<TalteRexComponentPackage>();
        // A missing core becomes an empty package instead of null, so the null check below always
        // passes. LoadCoreWithDependencies then throws "Core type not found" when no main type can
        // be resolved.
        var core = collection?.Core ?? new TalteRexComponentPackage();

        // Track which components have been loaded to handle dependencies
        var loadedPlugins = new HashSet<string>();
        // These sets hold component codes. They let the loops below skip components that were
        // already loaded as another component's dependency.
        var loadedProviders = new HashSet<string>();
        var loadedApps = new HashSet<string>();

        // First load core if exists and store it
        if (core != null)
        {
            // Core is registered first so it precedes every plugin, provider and app among the
            // registered services.
            LoadCoreWithDependencies(services, core, loadedPlugins, loadedProviders, mvcBuilder);
        }

        // Load plugins with their dependencies
        foreach (var plugin in plugins)
        {
            // A plugin may already have been loaded as a dependency of an earlier plugin, so it is
            // skipped here to avoid a second registration and a second assembly part.
            if (!loadedPlugins.Contains(plugin.Code))
            {
                LoadPluginWithDependencies(services, plugin, loadedPlugins, loadedProviders, mvcBuilder);
            }
        }

        // Load providers with their dependencies
        foreach (var provider in providers)
        {
            if (!loadedProviders.Contains(provider.Code))
            {
                // The provider loader takes the provider set before the plugin set, which is the
                // reverse of the other loaders.
                LoadProviderWithDependencies(services, provider, loadedProviders, loadedPlugins, mvcBuilder);
            }
        }

        // Load apps with their dependencies
        foreach (var app in apps)
        {
            if (!loadedApps.Contains(app.Code))
            {
                // Apps are loaded last so that plugins and providers declared at top level are
                // already registered. Their dependencies are still loaded on demand through
                // LoadDependencies.
                LoadAppWithDependencies(services, app, loadedApps, loadedPlugins, loadedProviders, mvcBuilder);
            }
        }

        // Register filters globally - do this once after all components are registered
        mvcBuilder.AddMvcOptions(options =>
        {
            // The filter is added once, after all assembly parts, so it applies to every
            // controller from every component.
            options.Filters.Add(new UserContextFilter());
        });
    }

    /// <summary>
    /// Registers the core component as the ITalteRexCore singleton and adds its controllers. Throws
    /// when the core assembly or main type cannot be resolved.
    /// </summary>
    private static void LoadCoreWithDependencies(IServiceCollection services, TalteRexComponentPackage corePackage, HashSet<string> loadedPlugins, HashSet<string> loadedProviders, IMvcBuilder mvcBuilder)
    {
        // Core is loaded from its own component assembly like any other component.
        var coreAssembly = ComponentAssemblyHelper.GetComponentAssembly(corePackage?.AssemblyName ?? "", corePackage?.Code ?? "");
        // An empty type name yields null here, which leads to the throw at the end of this method.
        var coreType = coreAssembly?.GetType(corePackage?.MainFile ?? "");

        // The factory below runs on first resolve of ITalteRexCore. That is also the moment core
        // enters the component registry.
        if (coreType != null && corePackage != null)
        {
            // Register the core instance as singleton
            services.AddSingleton<ITalteRexCore>(serviceProvider =>
            {
                var registry = serviceProvider.GetRequiredService<IComponentRegistry>();
                var entitlements = serviceProvider.GetRequiredService<IHWSEntitlements>();
                var context = serviceProvider.GetRequiredService<ITalteRexContext>();
                // Core gets the dependency wildcard "*" and the root provider as its request
                // services, unlike plugins and apps, which are built through
                // ComponentServiceHelper.
                var coreActionDispatcher = serviceProvider.GetRequiredService<ICoreActionDispatcher>();
                // Create ComponentContext with system access for core
                var componentContext = new ComponentContext(
                    ownerCode: corePackage!.Code,
                    dependencies: new[] { "*" },
                    permissions: corePackage.Permissions,
                    serviceProvider: serviceProvider,
                    requestServices: serviceProvider, // Use service provider as request services for core
                    coreActionDispatcher: coreActionDispatcher,
                    entitlements: entitlements,
                    context: context
                );

                // Create core instance with ComponentContext
                var coreInstance = (ITalteRexCore)ActivatorUtilities.CreateInstance(serviceProvider, coreType, [componentContext])!;

                // The cast above would already have thrown on a type that does not implement
                // ITalteRexCore, so this check covers only a null result.
                if (coreInstance != null)
                {
                    // Build ComponentContextInfo with actions from routes
                    var info = new ComponentContextInfo
                    {
                        Code = corePackage.Code,
                        Name = corePackage.Name,
                        Type = ComponentType.Core,
                        Assembly = coreAssembly!,
                        ServiceProvider = serviceProvider,
                        Package = corePackage,
                        ComponentInstance = coreInstance,
                        ComponentContext = componentContext,
                        LoadedAt = DateTime.UtcNow,
                        Status = ComponentStatus.Active,
                        Actions = TalteRexComponentsHelper.LoadActionsFromManifest(corePackage),
                        Dependencies = TalteRexComponentsHelper.GetDependencyCodes(corePackage),
                        Extensions = TalteRexComponentsHelper.LoadExtensionsFromManifest(corePackage)
                    };

                    // Register in component registry
                    registry.RegisterComponent(info);

                    return coreInstance;
                }
                // Reaching this point means no core instance was created, and resolving
                // ITalteRexCore fails with this exception.
                throw new System.Security.SecurityException("Failed to create core instance");

            });

            // Load core controllers
            if (coreAssembly != null && ComponentAssemblyHelper.AssemblyHasControllers(coreAssembly))
            {
                try
                {
                    var coreTypes = coreAssembly.GetTypes();
                    // The part is added only when the assembly's types load. A type-load failure
                    // aborts startup as InvalidCastException carrying the original message.
                    if (coreTypes.Length > 0)
                    {
                        var coreAssemblyPart = new AssemblyPart(coreAssembly);
                        // Only add the part; no remove-then-add. A duplicate AssemblyPart
                        // instance would yield duplicate System.Type identities for the
                        // controllers' shared parameter types.
                        mvcBuilder.ConfigureApplicationPartManager(apm => apm.ApplicationParts.Add(coreAssemblyPart));
                    }
                }
                catch (ReflectionTypeLoadException e)
                {
                    throw new InvalidCastException(e.Message);
                }
            }

        }
        else
        {
            throw new InvalidOperationException("Core type not found");
        }
    }

    private static void LoadPluginWithDependencies(IServiceCollection services, TalteRexComponentPackage plugin, HashSet<string> loadedPlugins, HashSet<string> loadedProviders, IMvcBuilder mvcBuilder)
    {
        // Load from component's own assembly using full name - plugins should be self-contained
        var pluginAssembly = ComponentAssemblyHelper.GetComponentAssembly(plugin.AssemblyName, plugin.Code);
        var pluginType = pluginAssembly?.GetType(plugin.MainFile);

        // The plugin must be resolvable before its dependencies are loaded, so a missing plugin
        // type throws before any dependency is registered.
        if (pluginType != null && plugin != null)
        {
            // Load dependencies first - these will be registered and stored in registry
            LoadDependencies(services, plugin, loadedPlugins, loadedProviders, mvcBuilder);

            // Register plugin as singleton that returns the instance from registry
            services.AddSingleton<ITalteRexPlugin>(serviceProvider =>
            {
                // Runs on first resolve of ITalteRexPlugin. The plugin enters the registry before
                // the null check, so a failed instance is still registered.
                var registry = serviceProvider.GetRequiredService<IComponentRegistry>();
                var coreActionDispatcher = serviceProvider.GetRequiredService<ICoreActionDispatcher>();
                var entitlements = serviceProvider.GetRequiredService<IHWSEntitlements>();
                var context = serviceProvider.GetRequiredService<ITalteRexContext>();

                // Create the ComponentContextInfo for the plugin using helper
                var info = ComponentServiceHelper.BuildComponentContextInfo(
                    serviceProvider,
                    pluginAssembly!,
                    pluginType!,
                    plugin,
                    coreActionDispatcher,
                    ComponentType.Plugin,
                    entitlements,
                    context);

                // Register the component
                registry.RegisterComponent(info);

                if (info.ComponentInstance == null)
                {
                    throw new System.Security.SecurityException($"Failed to create plugin instance for plugin {plugin.Code}");
                }

                // The "as" cast yields null for a type that is not an ITalteRexPlugin, and the null
                // is returned without an error.
                return (info.ComponentInstance as ITalteRexPlugin)!;
            });

            // Load plugin controllers
            if (pluginAssembly != null && ComponentAssemblyHelper.AssemblyHasControllers(pluginAssembly))
            {
                try
                {
                    var pluginTypes = pluginAssembly.GetTypes();
                    if (pluginTypes.Length > 0)
                    {
                        var pluginAssemblyPart = new AssemblyPart(pluginAssembly);
                        // See LoadCoreWithDependencies: no remove-then-add. Duplicate AssemblyPart
                        // instances cause duplicate System.Type identities for shared parameter
                        // types and break action registry lookup.
                        mvcBuilder.ConfigureApplicationPartManager(apm => apm.ApplicationParts.Add(pluginAssemblyPart));
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    throw new Exception("Load Plugins failed", ex);
                }
            }

            // The code is recorded only after the plugin's dependencies, service and controllers
            // are all registered.
            loadedPlugins.Add(plugin.Code);
        }
        else
        {
            throw new InvalidOperationException("Plugin type not found");
        }
    }

    /// <summary>
    /// Registers one provider and its provider dependencies. Providers never pull in plugin
    /// dependencies, because LoadDependencies skips those for type "PROVIDER".
    /// </summary>
    private static void LoadProviderWithDependencies(IServiceCollection services, TalteRexComponentPackage provider, HashSet<string> loadedProviders, HashSet<string> loadedPlugins, IMvcBuilder mvcBuilder)
    {
        // Load provider assembly and module
        // Load from component's own assembly using full name - providers should be self-contained
        var providerAssembly = ComponentAssemblyHelper.GetComponentAssembly(provider.AssemblyName, provider.Code);
        var providerType = providerAssembly?.GetType(provider.MainFile);

        if (providerType != null && provider != null)
        {
            // Load dependencies first
            LoadDependencies(services, provider, loadedPlugins, loadedProviders, mvcBuilder);

            // Register provider instance as singleton
            services.AddSingleton<ITalteRexProvider>(serviceProvider =>
            {
                var registry = serviceProvider.GetRequiredService<IComponentRegistry>();
                var coreActionDispatcher = serviceProvider.GetRequiredService<ICoreActionDispatcher>();
                var context = serviceProvider.GetRequiredService<ITalteRexContext>();
                // The provider's allowed config keys are passed as the context's dependencies, so
                // an absent permissions block gives an empty list.
                var providerConfig = provider.Permissions?.ALLOWED_CONFIG_KEYS ?? new List<string>();
                var entitlements = serviceProvider.GetRequiredService<IHWSEntitlements>();

                // Create ComponentContext for provider
                var componentContext = new ComponentContext(
                    ownerCode: provider.Code,
                    dependencies: providerConfig,
                    permissions: provider?.Permissions ?? new TalteRexComponentPermissions(),
                    serviceProvider: serviceProvider,
                    requestServices: serviceProvider, // Use service provider as request services for provider
                    coreActionDispatcher: coreActionDispatcher,
                    entitlements: entitlements,
                    context: context
                );

                // Create provider instance with ComponentContext
                var providerInstance = (ITalteRexProvider)ActivatorUtilities.CreateInstance(serviceProvider, providerType!, [componentContext])!;

                // Build ComponentContextInfo with actions from routes
                var info = new ComponentContextInfo
                {
                    Code = provider!.Code,
                    Name = provider.Name,
                    Type = ComponentType.Provider,
                    Assembly = providerAssembly!,
                    ServiceProvider = serviceProvider,
                    Package = provider,
                    ComponentInstance = providerInstance,
                    ComponentContext = componentContext,
                    LoadedAt = DateTime.UtcNow,
                    Status = ComponentStatus.Active,
                    Actions = TalteRexComponentsHelper.LoadActionsFromManifest(provider),
                    Dependencies = TalteRexComponentsHelper.GetDependencyCodes(provider),
                    Extensions = TalteRexComponentsHelper.LoadExtensionsFromManifest(provider)
                };

                // Register in component registry
                registry.RegisterComponent(info);

                // Providers are created and cast directly, with no null check like the plugin and
                // app factories have.
                return providerInstance;
            });

            // Load provider controllers
            if (providerAssembly != null && ComponentAssemblyHelper.AssemblyHasControllers(providerAssembly))
            {
                try
                {
                    var providerTypes = providerAssembly.GetTypes();
                    if (providerTypes.Length > 0)
                    {
                        var providerAssemblyPart = new AssemblyPart(providerAssembly);
                        // See LoadCoreWithDependencies: no remove-then-add. Duplicate AssemblyPart
                        // instances cause duplicate System.Type identities for shared parameter
                        // types and break action registry lookup.
                        mvcBuilder.ConfigureApplicationPartManager(apm => apm.ApplicationParts.Add(providerAssemblyPart));
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    throw new Exception("Exception:", ex);
                }
            }

            // The provider is marked loaded only after registration, which lets the top-level loop
            // skip providers already pulled in as dependencies.
            loadedProviders.Add(provider!.Code);
        }
        else
        {
            // A provider whose assembly or main type cannot be resolved stops startup with the
            // invalid-provider error code.
            throw new TalteRexException(
                CoreErrorCodeExtension.Core(ErrorCodes.Get()).INVALID_PROVIDER_CONFIGURATION, null);
        }
    }

    /// <summary>
    /// Registers one app after its plugin and provider dependencies, using the same context builder
    /// as plugins.
    /// </summary>
    private static void LoadAppWithDependencies(IServiceCollection services, TalteRexComponentPackage app, HashSet<string> loadedApps, HashSet<string> loadedPlugins, HashSet<string> loadedProviders, IMvcBuilder mvcBuilder)
    {
        // Load from app's own assembly using full name - apps should be self-contained
        var appAssembly = ComponentAssemblyHelper.GetComponentAssembly(app.AssemblyName, app.Code);
        var appType = appAssembly?.GetType(app.MainFile);

        if (appType != null && app != null)
        {
            // Load dependencies first - these will be registered and stored in registry
            LoadDependencies(services, app, loadedPlugins, loadedProviders, mvcBuilder);

            // Register module as singleton that returns the instance from registry
            services.AddSingleton<ITalteRexApp>(serviceProvider =>
            {
                var registry = serviceProvider.GetRequiredService<IComponentRegistry>();
                var coreActionDispatcher = serviceProvider.GetRequiredService<ICoreActionDispatcher>();
                var entitlements = serviceProvider.GetRequiredService<IHWSEntitlements>();
                var context = serviceProvider.GetRequiredService<ITalteRexContext>();

                // Create the ComponentContextInfo for the app using the same helper as plugins
                var info = ComponentServiceHelper.BuildComponentContextInfo(
                    serviceProvider,
                    appAssembly!,
                    appType!,
                    app,
                    coreActionDispatcher,
                    ComponentType.App,
                    entitlements,
                    context);

                // Register the component
                registry.RegisterComponent(info);

                if (info.ComponentInstance == null)
                {
                    throw new System.Security.SecurityException($"Failed to create app instance for app {app.Code}");
                }

                // A non-app instance fails this cast with InvalidCastException on first resolve.
                return (ITalteRexApp)info.ComponentInstance!;
            });

            // Load module controllers
            if (appAssembly != null && ComponentAssemblyHelper.AssemblyHasControllers(appAssembly))
            {
                try
                {
                    var appTypes = appAssembly.GetTypes();
                    if (appTypes.Length > 0)
                    {
                        var appAssemblyPart = new AssemblyPart(appAssembly);
                        // See LoadCoreWithDependencies: no remove-then-add. Duplicate AssemblyPart
                        // instances cause duplicate System.Type identities for shared parameter
                        // types and break action registry lookup.
                        mvcBuilder.ConfigureApplicationPartManager(apm => apm.ApplicationParts.Add(appAssemblyPart));
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    throw new Exception("Apps loading failed", ex);
                }
            }

            // The app is marked loaded only after its dependencies, service and controllers are
            // registered.
            loadedApps.Add(app.Code);
        }
        else
        {
            throw new TalteRexException(
                CoreErrorCodeExtension.Core(ErrorCodes.Get()).INVALID_APP_CONFIGURATION, null);
        }
    }

    /// <summary>
    /// Loads a component's declared dependencies recursively before the component itself. A
    /// mandatory dependency missing from the manifest throws, and a missing optional one is
    /// ignored. Codes match ordinally and case-sensitively, and the manifest collection is fetched
    /// again for each lookup.
    /// </summary>
    private static void LoadDependencies(IServiceCollection services, TalteRexComponentPackage component, HashSet<string> loadedPlugins, HashSet<string> loadedProviders, IMvcBuilder mvcBuilder)
    {
        if (component?.Dependencies == null) return;

        // The provider check uses the manifest's Info.Type, compared case-insensitively, not the
        // list the component came from.
        var isProvider = string.Equals(component.Info?.Type, "PROVIDER", StringComparison.OrdinalIgnoreCase);

        // Load mandatory dependencies
        if (component.Dependencies.Mandatory != null)
        {
            // Providers do not load plugin dependencies
            if (!isProvider)
            {
                // A null dependency list counts as empty.
                foreach (var dependency in component.Dependencies.Mandatory.Plugins ?? [])
                {
                    if (!loadedPlugins.Contains(dependency.Code))
                    {
                        var dependentPlugin = TalteRexComponentsHelper.GetComponentsCollection().Plugins?
                            .FirstOrDefault(p => p.Code == dependency.Code);
                        if (dependentPlugin != null)
                        {
                            LoadPluginWithDependencies(services, dependentPlugin, loadedPlugins, loadedProviders, mvcBuilder);
                        }
                        else
                        {
                            throw new System.Security.SecurityException($"Mandatory plugin dependency '{dependency.Code}' not found for component '{component.Code}'");
                        }
                    }
                }
            }

            foreach (var dependency in component.Dependencies.Mandatory.Providers ?? [])
            {
                if (!loadedProviders.Contains(dependency.Code))
                {
                    var dependentProvider = TalteRexComponentsHelper.GetComponentsCollection().Providers?
                        .FirstOrDefault(p => p.Code == dependency.Code);
                    if (dependentProvider != null)
                    {
                        LoadProviderWithDependencies(services, dependentProvider, loadedProviders, loadedPlugins, mvcBuilder);
                    }
                    else
                    {
                        throw new System.Security.SecurityException($"Mandatory provider dependency '{dependency.Code}' not found for component '{component.Code}'");
                    }
                }
            }
        }

        // Load optional dependencies (only if they exist in the collection)
        if (component.Dependencies.Optional != null)
        {
            // Optional plugin dependencies are skipped for providers, just like mandatory ones.
            if (!isProvider)
            {
                foreach (var dependency in component.Dependencies.Optional.Plugins ?? [])
                {
                    if (!loadedPlugins.Contains(dependency.Code))
                    {
                        var dependentPlugin = TalteRexComponentsHelper.GetComponentsCollection().Plugins?
                            .FirstOrDefault(p => p.Code == dependency.Code);
                        if (dependentPlugin != null)
                        {
                            LoadPluginWithDependencies(services, dependentPlugin, loadedPlugins, loadedProviders, mvcBuilder);
                        }
                    }
                }
            }

            foreach (var dependency in component.Dependencies.Optional.Providers ?? [])
            {
                if (!loadedProviders.Contains(dependency.Code))
                {
                    var dependentProvider = TalteRexComponentsHelper.GetComponentsCollection().Providers?
                        .FirstOrDefault(p => p.Code == dependency.Code);
                    if (dependentProvider != null)
                    {
                        LoadProviderWithDependencies(services, dependentProvider, loadedProviders, loadedPlugins, mvcBuilder);
                    }
                }
            }
        }
    }

    public static void Initialize()
    {
        Console.WriteLine("Starting TalteRex");
    }

    /// <summary>
    /// Invokes the component's optional public static ConfigureServices(IServiceCollection, bool)
    /// via reflection. A missing method or type returns unchanged. InvalidOperationException
    /// propagates to the caller, and any other failure is logged and swallowed.
    /// </summary>
    private static IServiceCollection ConfigureServiceForComponent(TalteRexComponentPackage component, IServiceCollection services)
    {
        try
        {
            // Resolve the component's main type from its own assembly.
            var mainType = ComponentAssemblyHelper.GetComponentTypeFromAssembly(component.AssemblyName, component.MainFile, component.Code);
            // When the main type is not found, nothing is invoked and the collection comes back as
            // is.
            if (mainType != null)
            {
                // Get the ConfigureServices static method
                // Use the explicit method overload to avoid ambiguity
                var configureServicesMethod = mainType.GetMethod(
                    "ConfigureServices",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    [typeof(IServiceCollection), typeof(bool)],
                    null);
                
                if (configureServicesMethod == null)
                {
                    // A component may legitimately have no ConfigureServices.
                    Console.WriteLine($"[WARNING] ConfigureServices method NOT found for {component.Code}");
                    return services;
                }
                
                Console.WriteLine($"[METHOD FOUND] ConfigureServices");
                
                // Get environment variable to determine if Production mode
                var environmentVariable = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
                // Only "Production" in any casing counts as production. An unset variable or any
                // other value passes false.
                var isProductionMode = string.Equals(environmentVariable, "Production", StringComparison.OrdinalIgnoreCase);
                
                // Invoke ConfigureServices with IServiceCollection and isProductionMode parameters
                Console.WriteLine($"[INVOKE] Calling ConfigureServices for {component.Code}");
                // Exceptions thrown inside the hook arrive wrapped in TargetInvocationException,
                // so they reach the general catch rather than the rethrow.
                configureServicesMethod.Invoke(null, [services, isProductionMode]);
                Console.WriteLine($"[SUCCESS] ConfigureServices completed for {component.Code}");
                return services;
            }
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException is the one failure that escapes this method, and
            // ConfigureTalteRexServices still catches it and logs it.
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] ConfigureServices failed for {component.Code}");
            Console.WriteLine(ex);
            // Don't throw - ConfigureServices is optional
        }
        
        return services;
    }

    /// <summary>
    /// Entry point: registers components and controllers first, then writes the startup message. It
    /// does not run component ConfigureServices hooks, which ConfigureTalteRexServices does
    /// separately.
    /// </summary>
    public static IServiceCollection AddTalteRex(this IServiceCollection services, IMvcBuilder mvcBuilder)
    {
        // Load and inject the components
        LoadComponents(services, mvcBuilder);
        Initialize();
        return services;
    }
    
    /// <summary>
    /// Calls ConfigureServices for all registered components into the host's ServiceCollection (for validate/startup).
    /// </summary>
    /// <param name="services">The service collection to configure.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection ConfigureTalteRexServices(this IServiceCollection services)
    {
        // Order is core, providers, plugins, then apps. That differs from LoadComponents, which
        // loads plugins before providers.
        var collection = TalteRexComponentsHelper.GetComponentsCollection();

        // Build list of components to load ConfigureServices for
        var componentsToLoad = new List<TalteRexComponentPackage>();

        if (collection != null)
        {
            // Core
            if (collection.Core != null)
            {
                componentsToLoad.Add(collection.Core);
            }

            // Providers
            if (collection.Providers != null && collection.Providers.Count > 0)
            {
                componentsToLoad.AddRange(collection.Providers);
            }

            // Plugins
            if (collection.Plugins != null && collection.Plugins.Count > 0)
            {
                componentsToLoad.AddRange(collection.Plugins);
            }

            // Apps
            if (collection.Apps != null && collection.Apps.Count > 0)
            {
                componentsToLoad.AddRange(collection.Apps);
            }
        }

        // Load each component's ConfigureServices
        var loadedComponents = new HashSet<string>();
        foreach (var component in componentsToLoad)
        {
            // A code that appears more than once runs its hook only once.
            if (!loadedComponents.Contains(component.Code))
            {
                try
                {
                    ConfigureServiceForComponent(component, services);
                    // The code is recorded only when no exception escapes, so a later entry with
                    // the same code is retried after an InvalidOperationException.
                    loadedComponents.Add(component.Code);
                }
                catch (Exception ex)
                {
                    // One component's failure is logged and the loop continues with the rest.
                    Console.WriteLine($"[ERROR] Failed to load component: {component.Code}");
                    Console.WriteLine(ex);
                }
            }
        }
        return services;
    }
}
