/*
 * Builds an isolated dependency-injection container for each loaded component and creates the
 * component inside it. BuildComponentContextInfo sets the order. It copies selected host services
 * into a fresh ServiceCollection, then registers the component type and its service classes, and
 * builds the provider. It then wraps that provider with the global provider in a ComponentContext
 * and activates the component with that context. The returned record holds the container, the
 * instance, and the actions, dependencies and extensions taken from the manifest, marked Active at
 * the UTC load time.
 */
using System.Reflection;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Internal;
using TalteRex.Core.Interfaces;
using TalteRex.Core.Models;
using TalteRex.Core.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.Infrastructure;

namespace TalteRex.Core.Helpers;

/// <summary>
/// Helper class for handling component-specific services and isolated containers
/// </summary>
public static class ComponentServiceHelper
{
    /// <summary>
    /// Registers component-specific services for any component type
    /// </summary>
    public static void RegisterServices(IServiceCollection componentServices, Assembly componentAssembly, Type componentType)
    {
        // CreateComponentInstance builds its own instance through ActivatorUtilities, so this
        // singleton registration is a separate object from the instance stored in
        // ComponentContextInfo.
        componentServices.AddSingleton(componentType);
        
        // Common services to register for all components
        var serviceTypes = componentAssembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && t.Namespace?.Contains("Services") == true);
        
        // A type qualifies when it is a concrete class whose namespace contains "Services"
        // anywhere, so both "X.Services" and "X.Services.Internal" match.
        foreach (var serviceType in serviceTypes)
        {
            var interfaces = serviceType.GetInterfaces();
            foreach (var interfaceType in interfaces)
            {
                // Each interface the class implements maps to it as scoped; if two classes
                // implement the same interface, single resolution returns the last one registered.
                componentServices.AddScoped(interfaceType, serviceType);
            }
            componentServices.AddScoped(serviceType);
        }
    }
    
    /// <summary>
    /// Copies core services from the global container to the component's isolated container
    /// </summary>
    public static IServiceCollection CopyCoreServices(IServiceCollection componentServices, IServiceProvider globalProvider)
    {
        var coreServicesToShare = new Dictionary<Type, object>();
        
        // Only these host services reach the component container; for anything else a component
        // needs the global provider held by its ComponentContext.
        var servicesToForward = new Type[]
        {
            typeof(IMemoryCache),
            typeof(ICoreActionDispatcher),
            typeof(ITalteRexContext),
            typeof(IHWSEntitlements),
            typeof(TalteRexEnvironmentSnapshot),
            typeof(IHttpContextAccessor),
            typeof(IComponentRegistry),
            typeof(IUrlHelperFactory),
            typeof(IActionContextAccessor),
            typeof(IWebHostEnvironment),
            typeof(IHostEnvironment)
        };
        
        foreach (var serviceType in servicesToForward)
        {
            try
            {
                // If the host has no IHttpContextAccessor, or resolving it throws, a fresh
                // HttpContextAccessor is used instead; other missing or failing services are left
                // unregistered.
                var service = globalProvider.GetService(serviceType);
                if (service != null)
                {
                    coreServicesToShare[serviceType] = service;
                }
                else if (serviceType == typeof(IHttpContextAccessor))
                {
                    coreServicesToShare[serviceType] = new HttpContextAccessor();
                }
            }
            catch
            {
                if (serviceType == typeof(IHttpContextAccessor))
                {
                    coreServicesToShare[serviceType] = new HttpContextAccessor();
                }
            }
        }
        
        foreach (var service in coreServicesToShare)
        {
            // These are registered as existing instances, so the component shares the host's
            // objects, and disposing the component container does not dispose them.
            componentServices.AddSingleton(service.Key, service.Value);
        }
        
        // Lets ILogger<T> resolve in the component container, backed by the ILoggerFactory
        // registered below.
        componentServices.AddSingleton(typeof(ILogger<>), typeof(Logger<>));
        
        try
        {
            var loggerFactory = globalProvider.GetRequiredService<ILoggerFactory>();
            componentServices.AddSingleton(loggerFactory);
        }
        catch
        {
            // Falls back to a console-only factory when the host has no ILoggerFactory.
            var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            componentServices.AddSingleton(loggerFactory);
        }
        
        return componentServices;
    }
    
    /// <summary>
    /// Creates a component instance with proper dependency injection
    /// </summary>
    public static object CreateComponentInstance(IServiceProvider serviceProvider, Type componentType, IComponentContext componentContext)
    {
        return ActivatorUtilities.CreateInstance(serviceProvider, componentType, componentContext);
    }
    
    internal static ComponentContextInfo BuildComponentContextInfo(
        IServiceProvider globalProvider,
        Assembly componentAssembly,
        Type instanceType,
        TalteRexComponentPackage package,
        ICoreActionDispatcher dispatcher,
        ComponentType componentTypeEnum,
        IHWSEntitlements obrovikEntitlements,
        ITalteRexContext talteRexContext)
    {
        // Host services are added before the component registrations, so a component service
        // implementing a forwarded interface overrides it for single resolution.
        var componentServices = new ServiceCollection();
        CopyCoreServices(componentServices, globalProvider);
        RegisterServices(componentServices, componentAssembly, instanceType);

        var serviceProvider = componentServices.BuildServiceProvider();

        // Missing permissions yield an empty allowed-key list and default permissions instead of
        // null.
        var allowedConfigKeys = package.Permissions?.ALLOWED_CONFIG_KEYS ?? new List<string>();
        var componentContext = new ComponentContext(
            package.Code,
            allowedConfigKeys,
            package.Permissions ?? new TalteRexComponentPermissions(),
            serviceProvider,
            globalProvider,
            dispatcher,
            obrovikEntitlements,
            talteRexContext);

        // Constructor arguments come from the component container, with componentContext supplied
        // for the IComponentContext parameter.
        var componentInstance = CreateComponentInstance(serviceProvider, instanceType, componentContext);

        return new ComponentContextInfo
        {
            Code = package.Code,
            Name = package.Name,
            Type = componentTypeEnum,
            Assembly = componentAssembly,
            ServiceProvider = serviceProvider,
            Package = package,
            ComponentInstance = componentInstance,
            ComponentContext = componentContext,
            LoadedAt = DateTime.UtcNow,
            Status = ComponentStatus.Active,
            Actions = TalteRexComponentsHelper.LoadActionsFromManifest(package),
            Dependencies = TalteRexComponentsHelper.GetDependencyCodes(package),
            Extensions = TalteRexComponentsHelper.LoadExtensionsFromManifest(package)
        };
    }
}
