/*
 * The host's record of loaded components, keyed by code (any case). It answers which component
 * owns an action, resolves services from a component's own provider, and lists the loaded
 * components that declare a dependency on a code, so one is unloaded only when none does.
 */
using System.Collections.Concurrent;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Enums;
using TalteRex.Core.Interfaces;
using TalteRex.Core.Models;

namespace TalteRex.Core.Internal;

internal sealed class ComponentRegistry(IServiceProvider rootServiceProvider) : IComponentRegistry
{
    /// <summary>
    /// Codes compare ignoring case, so "abc" and "ABC" are one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ComponentContextInfo> _components = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registering an existing code replaces the earlier entry instead of failing.
    /// </summary>
    public void RegisterComponent(ComponentContextInfo context) => _components[context.Code] = context;

    public void UnregisterComponent(string componentCode) => _components.TryRemove(componentCode, out _);

    /// <summary>
    /// A null code yields null here, since ConcurrentDictionary would throw on a null key.
    /// </summary>
    public ComponentContextInfo? GetComponent(string componentCode) =>
        componentCode != null && _components.TryGetValue(componentCode, out var info) ? info : null;

    /// <summary>
    /// ToList hands back a snapshot, so callers may enumerate while components register or
    /// unregister.
    /// </summary>
    public IEnumerable<ComponentContextInfo> GetAllComponents() => _components.Values.ToList();

    public IEnumerable<ComponentContextInfo> GetComponentsByType(ComponentType type) =>
        _components.Values.Where(c => c.Type == type).ToList();

    /// <summary>
    /// An unknown component, or one with no provider of its own, resolves from the root provider.
    /// </summary>
    public IServiceProvider GetServiceProvider(string componentCode) =>
        GetComponent(componentCode)?.ServiceProvider ?? rootServiceProvider;

    public T? ResolveService<T>(string componentCode) where T : class =>
        ResolveService(componentCode, typeof(T)) as T;

    public object? ResolveService(string componentCode, Type serviceType) =>
        GetServiceProvider(componentCode).GetService(serviceType);

    /// <summary>
    /// When several components expose the same action name, the first one in the dictionary's
    /// enumeration wins, and ConcurrentDictionary does not define that order.
    /// </summary>
    public ComponentContextInfo? FindComponentForAction(string actionName) =>
        _components.Values.FirstOrDefault(c => c.Actions.ContainsKey(actionName));

    public TalteRexComponentAction? GetAction(string actionName) =>
        FindComponentForAction(actionName) is { } owner ? owner.Actions[actionName] : null;

    /// <summary>
    /// An unknown code is ignored without error.
    /// </summary>
    public void UpdateComponentStatus(string componentCode, ComponentStatus status)
    {
        if (GetComponent(componentCode) is { } info)
        {
            info.Status = status;
        }
    }

    public bool IsComponentActive(string componentCode) => GetComponent(componentCode)?.Status == ComponentStatus.Active;

    /// <summary>
    /// The component itself is skipped, so a self-listed dependency never blocks its unload;
    /// dependency names match ignoring case.
    /// </summary>
    public IEnumerable<string> GetDependents(string componentCode) =>
        _components.Values
            .Where(c => !string.Equals(c.Code, componentCode, StringComparison.OrdinalIgnoreCase)
                        && c.Dependencies.Contains(componentCode, StringComparer.OrdinalIgnoreCase))
            .Select(c => c.Code)
            .ToList();

    /// <summary>
    /// Example: if B lists "a" among its Dependencies, CanUnload("A") is false until B is
    /// unregistered.
    /// </summary>
    public bool CanUnload(string componentCode) => !GetDependents(componentCode).Any();
}
