/*
 * Builds and caches the list of action bindings the protocol layer exposes, one entry per binding
 * of every action known to ComponentStore. Loading is lazy: each query calls EnsureInitialized,
 * which loads once under the lock, while Refresh reloads the store and the bindings on demand.
 * Each load builds fresh collections and then swaps them in, and queries hand out copies, so
 * callers never hold a list that is being rebuilt. Actions without bindings get a default
 * RunAction binding, and every action ends up with at least one binding marked default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Internal;

namespace TalteRex.Core.Protocols;

internal sealed class ActionBindingRegistry : IActionBindingRegistry
{
    private readonly object _lock = new();
    private bool _initialized;
    /// <summary>
    /// Both collections are replaced wholesale by LoadBindings rather than edited in place.
    /// </summary>
    private List<RegisteredActionBinding> _bindings = new();
    /// <summary>
    /// Keyed case-insensitively, so lookups for "login" and "Login" reach the same list.
    /// </summary>
    private Dictionary<string, List<RegisteredActionBinding>> _byAction = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<RegisteredActionBinding> GetAllBindings()
    {
        EnsureInitialized();
        lock (_lock)
        {
            return _bindings.ToList();
        }
    }

    public IReadOnlyList<RegisteredActionBinding> GetBindingsForAction(string actionName)
    {
        EnsureInitialized();
        lock (_lock)
        {
            // An unknown action yields an empty list, not null.
            return _byAction.TryGetValue(actionName, out var bindings)
                ? bindings.ToList()
                : new List<RegisteredActionBinding>();
        }
    }

    public RegisteredActionBinding? GetDefaultBinding(string actionName)
    {
        // Prefers a binding flagged IsDefault; otherwise the first binding for the action, or null
        // when it has none.
        return GetBindingsForAction(actionName)
            .FirstOrDefault(b => b.Binding.IsDefault)
            ?? GetBindingsForAction(actionName).FirstOrDefault();
    }

    public IReadOnlyList<RegisteredActionBinding> GetHttpRestBindings()
    {
        return GetAllBindings().Where(b => string.Equals(b.Binding.Protocol, "HttpRest", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public IReadOnlyList<RegisteredActionBinding> GetSseBindings()
    {
        return GetAllBindings().Where(b => string.Equals(b.Binding.Protocol, "Sse", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public void Refresh()
    {
        lock (_lock)
        {
            // Reloading the component store before LoadBindings makes the new bindings reflect the
            // refreshed actions; both run under the lock, so queries wait for the whole reload.
            ComponentStore.Refresh();
            LoadBindings();
            _initialized = true;
        }
    }

    private void EnsureInitialized()
    {
        // Fast path without the lock; the second check inside the lock keeps two concurrent first
        // calls from loading twice.
        if (_initialized)
        {
            return;
        }

        lock (_lock)
        {
            if (_initialized)
            {
                return;
            }

            LoadBindings();
            _initialized = true;
        }
    }

    private void LoadBindings()
    {
        var list = new List<RegisteredActionBinding>();
        var byAction = new Dictionary<string, List<RegisteredActionBinding>>(StringComparer.OrdinalIgnoreCase);
        var componentCodesByAssembly = BuildComponentCodeLookup();

        foreach (var action in ComponentStore.GetAllActions())
        {
            var componentCode = ResolveComponentCode(action, componentCodesByAssembly);
            var effectiveBindings = NormalizeBindings(action.Bindings);
            for (var index = 0; index < effectiveBindings.Count; index++)
            {
                var binding = effectiveBindings[index];
                var registered = new RegisteredActionBinding
                {
                    ActionName = action.Name,
                    ComponentCode = componentCode,
                    Action = action,
                    Binding = binding,
                    BindingKey = $"{action.Name}:{binding.Protocol}:{index}",
                };
                list.Add(registered);

                if (!byAction.TryGetValue(action.Name, out var actionBindings))
                {
                    actionBindings = new List<RegisteredActionBinding>();
                    byAction[action.Name] = actionBindings;
                }

                actionBindings.Add(registered);
            }
        }

        // Assigning the finished collections last switches each field from the old set to the new
        // one in a single step.
        _bindings = list;
        _byAction = byAction;
    }

    /// <summary>
    /// Maps each package's assembly name to its component code, case-insensitively; a missing
    /// package collection gives an empty map, and when names repeat the later package wins, with
    /// Apps added last.
    /// </summary>
    private static Dictionary<string, string> BuildComponentCodeLookup()
    {
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var packageCollection = TalteRexComponentsHelper.GetComponentsCollection();
        if (packageCollection == null)
        {
            return lookup;
        }

        if (packageCollection.Core != null)
        {
            lookup[packageCollection.Core.AssemblyName] = packageCollection.Core.Code;
        }

        void AddPackages(IEnumerable<TalteRexComponentPackage> packages)
        {
            foreach (var package in packages)
            {
                if (!string.IsNullOrWhiteSpace(package.AssemblyName))
                {
                    lookup[package.AssemblyName] = package.Code;
                }
            }
        }

        AddPackages(packageCollection.Plugins);
        AddPackages(packageCollection.Providers);
        AddPackages(packageCollection.Apps);
        return lookup;
    }

    private static string? ResolveComponentCode(
        TalteRexComponentAction action,
        IReadOnlyDictionary<string, string> componentCodesByAssembly)
    {
        if (!string.IsNullOrWhiteSpace(action.AssemblyName) &&
            componentCodesByAssembly.TryGetValue(action.AssemblyName, out var componentCode))
        {
            return componentCode;
        }

        // Falls back to the assembly name itself when it is blank or not found in the lookup.
        return action.AssemblyName;
    }

    /// <summary>
    /// With no declared bindings, returns a one-element list holding a default RunAction binding
    /// with Json response mapping; otherwise returns the same list, after marking a default if none
    /// is flagged.
    /// </summary>
    private static List<TalteRexComponentActionBinding> NormalizeBindings(List<TalteRexComponentActionBinding>? bindings)
    {
        if (bindings == null || bindings.Count == 0)
        {
            return new List<TalteRexComponentActionBinding>
            {
                new()
                {
                    Protocol = "RunAction",
                    IsDefault = true,
                    ResponseMapping = "Json",
                },
            };
        }

        var hasExplicitDefault = bindings.Any(b => b.IsDefault);
        if (!hasExplicitDefault)
        {
            // Without an explicit default, a RunAction binding is preferred, else the first; e.g.
            // [HttpRest, RunAction] marks the RunAction one. The flag is set on the action's own
            // binding objects.
            var runAction = bindings.FirstOrDefault(b => string.Equals(b.Protocol, "RunAction", StringComparison.OrdinalIgnoreCase));
            if (runAction != null)
            {
                runAction.IsDefault = true;
            }
            else
            {
                bindings[0].IsDefault = true;
            }
        }

        return bindings;
    }
}
