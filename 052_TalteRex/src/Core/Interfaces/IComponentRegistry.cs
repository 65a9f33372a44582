/*
 * Defines the contract for tracking loaded components by their code. It covers registering and
 * removing components, resolving services from a component's own service provider, and finding the
 * component that owns an action. It also records component status and lists dependents so a caller
 * can check CanUnload first. Lookups by code or action name return nullable results.
 */
using TalteRex.Core.Enums;
using TalteRex.Core.Models;
using TalteRex.Abstractions.Core;
namespace TalteRex.Core.Interfaces;

public interface IComponentRegistry
{
    // Component Management
    void RegisterComponent(ComponentContextInfo context);
    void UnregisterComponent(string componentCode);
    ComponentContextInfo? GetComponent(string componentCode);
    IEnumerable<ComponentContextInfo> GetAllComponents();
    IEnumerable<ComponentContextInfo> GetComponentsByType(ComponentType type);

    // Service Resolution
    IServiceProvider GetServiceProvider(string componentCode);
    T? ResolveService<T>(string componentCode) where T : class;
    object? ResolveService(string componentCode, Type serviceType);

    // Action Routing
    ComponentContextInfo? FindComponentForAction(string actionName);
    TalteRexComponentAction? GetAction(string actionName);

    // Lifecycle Management
    void UpdateComponentStatus(string componentCode, ComponentStatus status);
    bool IsComponentActive(string componentCode);

    // Dependency Management
    IEnumerable<string> GetDependents(string componentCode);
    bool CanUnload(string componentCode);
}
