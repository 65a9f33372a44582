using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Internal;

namespace TalteRex.Core.Protocols;

// Registry of every TalteRexComponentWebhook declared in any
// installed extension. Reads them lazily from the ComponentStore, then
// caches the result by hook name. Refresh forces a re-read after
// install/uninstall/update.
//
// Initialisation is double-checked under the lock; lookups are taken
// under the same lock.
internal sealed class WebhookRegistry : IWebhookRegistry
{
    // Hook names are restricted to an upper-case identifier: a leading
    // letter followed by upper-case letters, digits or underscores.
    private static readonly Regex HookNamePattern = new("^[A-Z][A-Z0-9_]+$", RegexOptions.Compiled);

    private readonly object _lock = new();
    /// <summary>
    /// Lookups ignore case, but only upper-case names are stored, so "order_paid" still finds
    /// "ORDER_PAID".
    /// </summary>
    private Dictionary<string, List<TalteRexComponentWebhook>> _byName = new(StringComparer.OrdinalIgnoreCase);
    private bool _initialized;

    public IReadOnlyList<TalteRexComponentWebhook> GetHandlers(string hookName)
    {
        // Initialisation happens even for a blank name, which then returns an empty list.
        EnsureInitialized();
        if (string.IsNullOrWhiteSpace(hookName))
        {
            return Array.Empty<TalteRexComponentWebhook>();
        }

        lock (_lock)
        {
            return _byName.TryGetValue(hookName, out List<TalteRexComponentWebhook>? handlers)
                ? handlers.ToList()
                : Array.Empty<TalteRexComponentWebhook>();
        }
    }

    public IReadOnlyList<string> GetHookNames()
    {
        EnsureInitialized();
        lock (_lock)
        {
            return _byName.Keys.ToList();
        }
    }

    public void Refresh()
    {
        lock (_lock)
        {
            // ComponentStore is refreshed under the same lock, so no lookup can see half-loaded
            // data.
            ComponentStore.Refresh();
            LoadWebhooks();
            _initialized = true;
        }
    }

    private void EnsureInitialized()
    {
        // This is an unlocked fast path. The check is repeated inside the lock so that
        // LoadWebhooks runs only once.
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

            LoadWebhooks();
            _initialized = true;
        }
    }

    private void LoadWebhooks()
    {
        Dictionary<string, List<TalteRexComponentWebhook>> byName = new(StringComparer.OrdinalIgnoreCase);

        foreach (TalteRexComponentWebhook webhook in ComponentStore.GetAllWebhooks())
        {
            // Names are trimmed before validation and are stored trimmed.
            string normalizedName = webhook.Name?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(normalizedName) ||
                string.IsNullOrWhiteSpace(webhook.Action))
            {
                Console.WriteLine($"[WebhookRegistry] Skipping webhook with empty Name/Action from {webhook.ComponentCode}");
                continue;
            }

            // Allowlist the hook name to a literal-style identifier.
            if (!HookNamePattern.IsMatch(normalizedName))
            {
                Console.WriteLine(
                    $"[WebhookRegistry] Invalid webhook Name '{normalizedName}' from {webhook.ComponentCode} " +
                    $"(must match ^[A-Z][A-Z0-9_]+$)");
                continue;
            }

            if (!byName.TryGetValue(normalizedName, out List<TalteRexComponentWebhook>? handlers))
            {
                handlers = new List<TalteRexComponentWebhook>();
                byName[normalizedName] = handlers;
            }

            // Skip if an identical (order, component, action) registration was
            // already loaded for this hook name.
            if (!handlers.Any(h =>
                h.ExecutionOrder == webhook.ExecutionOrder &&
                string.Equals(h.ComponentCode, webhook.ComponentCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(h.Action, webhook.Action, StringComparison.OrdinalIgnoreCase)))
            {
                // Different registrations that share an ExecutionOrder are all kept, with only a
                // warning. Their relative order is then left to the sort.
                if (handlers.Any(h => h.ExecutionOrder == webhook.ExecutionOrder))
                {
                    Console.WriteLine($"[WebhookRegistry] Duplicate ExecutionOrder {webhook.ExecutionOrder} " +
                        $"for hook {normalizedName} (components: {string.Join(", ", handlers.Select(h => h.ComponentCode))}, {webhook.ComponentCode})");
                }
                handlers.Add(webhook);
            }
        }

        // Order each hook's handlers by ExecutionOrder.
        foreach (KeyValuePair<string, List<TalteRexComponentWebhook>> kv in byName)
        {
            // List.Sort is not stable, so handlers with equal ExecutionOrder may run in any order.
            kv.Value.Sort((a, b) => a.ExecutionOrder.CompareTo(b.ExecutionOrder));
        }

        // The map is built off to the side and swapped in whole, so readers see either the old map
        // or the new one.
        _byName = byName;
        Console.WriteLine($"[WebhookRegistry] Loaded {_byName.Values.Sum(v => v.Count)} webhook registrant(s) " +
            $"across {_byName.Count} hook name(s).");
    }
}
