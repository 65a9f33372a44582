using System.Reflection;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Internal;

/// <summary>
/// Thread-safe cache of all registered components' actions, extensions, and webhooks.
/// </summary>
internal static class ComponentStore
{
    /// <summary>
    /// One lock guards all three lists and the initialized flag, so readers never see lists from
    /// different loads.
    /// </summary>
    private static readonly object _lock = new object();

    private static List<TalteRexComponentAction> _actions = new List<TalteRexComponentAction>();
    private static List<TalteRexComponentExtension> _extensions = new List<TalteRexComponentExtension>();
    private static List<TalteRexComponentWebhook> _webhooks = new List<TalteRexComponentWebhook>();
    /// <summary>
    /// Stays false until the first load or Refresh, which triggers a lazy load on first read.
    /// </summary>
    private static bool _isInitialized = false;

    #region Public Methods

    /// <summary>
    /// Forces a complete rebuild of all caches from the current component package list.
    /// Should be called after new components have been dynamically loaded or unloaded.
    /// </summary>
    internal static void Refresh()
    {
        lock (_lock)
        {
            Console.WriteLine("[ComponentStore] Refresh called.");
            // The helper's collection cache is invalidated first, because otherwise the reload
            // would read the stale component list again.
            TalteRexComponentsHelper.InvalidateComponentsCollectionCache();
            LoadFromComponents();
            _isInitialized = true;
            Console.WriteLine("[ComponentStore] Refresh completed.");
        }
    }

    internal static List<TalteRexComponentAction> GetAllActions()
    {
        EnsureInitialized();

        lock (_lock)
        {
            // Returns a copy, so callers can enumerate or change it while a Refresh swaps the
            // lists.
            return _actions.ToList();
        }
    }

    internal static List<TalteRexComponentExtension> GetAllExtensions()
    {
        EnsureInitialized();

        lock (_lock)
        {
            return _extensions.ToList();
        }
    }

    internal static List<TalteRexComponentWebhook> GetAllWebhooks()
    {
        EnsureInitialized();

        lock (_lock)
        {
            return _webhooks.ToList();
        }
    }

    #endregion

    #region Private Helper Methods

    private static void EnsureInitialized()
    {
        // Unlocked fast path; Init checks the flag again under the lock, so concurrent first calls
        // load only once.
        if (_isInitialized) return;
        Init();
    }

    private static void Init()
    {
        lock (_lock)
        {
            if (_isInitialized) return;
            LoadFromComponents();
            _isInitialized = true;
        }
    }

    /// <summary>
    /// Populates the three caches from the current component collection
    /// (core, plugins, providers and apps). The caches are replaced wholesale on every call.
    /// </summary>
    private static void LoadFromComponents()
    {
        // New lists are filled apart from the live ones and swapped in at the end, so a failing
        // package leaves the old cache in place.
        var actions = new List<TalteRexComponentAction>();
        var extensions = new List<TalteRexComponentExtension>();
        var webhooks = new List<TalteRexComponentWebhook>();

        var components = TalteRexComponentsHelper.GetComponentsCollection();
        if (components == null)
        {
            // With no collection the old lists are kept, yet the caller still marks the store
            // initialized.
            return;
        }

        if (components.Core != null)
        {
            LoadFromPackage(components.Core, actions, extensions, webhooks);
        }
        // Order is core, plugins, providers, then apps; lookups that take the first match rely on
        // this order.
        foreach (var pkg in components?.Plugins ?? new List<TalteRexComponentPackage>())
        {
            LoadFromPackage(pkg, actions, extensions, webhooks);
        }
        foreach (var pkg in components?.Providers ?? new List<TalteRexComponentPackage>())
        {
            LoadFromPackage(pkg, actions, extensions, webhooks);
        }
        foreach (var pkg in components?.Apps ?? new List<TalteRexComponentPackage>())
        {
            LoadFromPackage(pkg, actions, extensions, webhooks);
        }

        _actions = actions;
        _extensions = extensions;
        _webhooks = webhooks;
    }

    /// <summary>
    /// Extracts actions, extensions, and webhooks from a single package and appends
    /// them to the supplied caches. AssemblyName is set to AssemblyName ?? Code on every
    /// action; webhooks without a name or action are skipped.
    /// </summary>
    private static void LoadFromPackage(
        TalteRexComponentPackage package,
        List<TalteRexComponentAction> actions,
        List<TalteRexComponentExtension> extensions,
        List<TalteRexComponentWebhook> webhooks)
    {
        if (package == null) return;

        if (package.Backend?.Actions != null)
        {
            foreach (var action in package.Backend.Actions)
            {
                // Writes into the shared action object from the manifest, falling back to the
                // package code when no assembly name is set.
                action.AssemblyName = package.AssemblyName ?? package.Code;
                actions.Add(action);
            }
        }

        if (package.Backend?.Extensions != null)
            extensions.AddRange(package.Backend.Extensions);

        if (package.Backend?.Webhooks != null)
        {
            foreach (var webhook in package.Backend.Webhooks)
            {
                if (string.IsNullOrWhiteSpace(webhook.Name) || string.IsNullOrWhiteSpace(webhook.Action))
                {
                    continue;
                }
                // Webhooks record their owning component, with an empty code when the package has
                // none.
                webhook.ComponentCode = package.Code ?? "";
                webhooks.Add(webhook);
            }
        }
    }
    #endregion
}
