using System;
using System.Collections.Generic;
using TalteRex.Core.Enums;
using TalteRex.Core.Models;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Interfaces;

/// <summary>
/// Registry for managing Dorravel Workspace components (providers, plugins, apps).
/// Provides central tracking of loaded components and their service providers.
/// </summary>
public interface IComponentRegistry
{
    /// <summary>
    /// Registers a component with the registry
    /// </summary>
    void RegisterComponent(ComponentContextInfo context);

    /// <summary>
    /// Unregisters a component from the registry
    /// </summary>
    void UnregisterComponent(string componentCode);

    /// <summary>
    /// Gets information about a registered component
    /// </summary>
    ComponentContextInfo GetComponent(string componentCode);

    /// <summary>
    /// Gets all registered components
    /// </summary>
    IEnumerable<ComponentContextInfo> GetAllComponents();

    /// <summary>
    /// Gets components filtered by type
    /// </summary>
    IEnumerable<ComponentContextInfo> GetComponentsByType(ComponentType type);

    /// <summary>
    /// Gets the IServiceProvider for a specific component
    /// </summary>
    IServiceProvider GetServiceProvider(string componentCode);

    /// <summary>
    /// Resolves a service from a specific component's DI container
    /// </summary>
    T ResolveService<T>(string componentCode) where T : class;

    /// <summary>
    /// Resolves a service by type from a specific component's DI container
    /// </summary>
    object ResolveService(string componentCode, Type serviceType);

    /// <summary>
    /// Finds the first component that implements an action
    /// </summary>
    ComponentContextInfo FindComponentForAction(string actionName);

    /// <summary>
    /// Gets an action from any registered component
    /// </summary>
    TalteRexComponentAction GetAction(string actionName);

    /// <summary>
    /// Updates the status of a component
    /// </summary>
    void UpdateComponentStatus(string componentCode, ComponentStatus status);

    /// <summary>
    /// Checks if a component is loaded and active
    /// </summary>
    bool IsComponentActive(string componentCode);

    /// <summary>
    /// Returns the component codes whose <c>Dependencies</c> include <paramref name="componentCode"/> —
    /// i.e. components that would break if the target is removed. Empty if nothing depends on it.
    /// </summary>
    IEnumerable<string> GetDependents(string componentCode);

    /// <summary>
    /// True if removing <paramref name="componentCode"/> would not orphan any loaded component
    /// (no loaded component lists it in its <c>Dependencies</c>).
    /// </summary>
    bool CanUnload(string componentCode);
}
