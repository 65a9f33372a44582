/*
 * Builds and serves the hook-name lookup that the dispatcher reads. Declarations from
 * ComponentStore are validated, de-duplicated and sorted by ExecutionOrder into a new dictionary
 * that replaces the old one whole. The first GetHandlers or GetHookNames call loads lazily under
 * the lock with a double check, and Refresh reloads the store and rebuilds under the same lock.
 * Readers receive copies, so a later reload never changes a list already handed out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Internal;

namespace TalteRex.Core.Protocols
{
    /// <summary>
    /// Registry of all component webhook declarations, keyed by webhook name.
    /// Loaded from <see cref="ComponentStore"/> on first access and on each Refresh.
    /// Declarations need a non-empty Name/Action and the uppercase HOOK_NAME convention;
    /// a duplicate ExecutionOrder per hook name is logged.
    /// </summary>
    internal sealed class WebhookRegistry : IWebhookRegistry
    {
        /// <summary>
        /// A name needs at least two characters, the first an uppercase letter and the rest
        /// uppercase letters, digits or underscores. Example: "MESSAGE_CREATED" passes, while
        /// "message_created" and "A" fail. It is checked after trimming.
        /// </summary>
        private static readonly Regex HookNamePattern = new Regex("^[A-Z][A-Z0-9_]+$", RegexOptions.Compiled);

        private readonly object _lock = new object();
        /// <summary>
        /// Keys compare ignoring case, so a request for "message_created" finds the handlers stored
        /// under "MESSAGE_CREATED".
        /// </summary>
        private Dictionary<string, List<TalteRexComponentWebhook>> _byName = new Dictionary<string, List<TalteRexComponentWebhook>>(StringComparer.OrdinalIgnoreCase);
        private bool _initialized;

        public IReadOnlyList<TalteRexComponentWebhook> GetHandlers(string hookName)
        {
            EnsureInitialized();

            if (string.IsNullOrWhiteSpace(hookName))
            {
                return Array.Empty<TalteRexComponentWebhook>();
            }

            lock (_lock)
            {
                // A copy is returned so a caller cannot change the stored list and a later reload
                // cannot change the caller's copy.
                return _byName.TryGetValue(hookName, out var list)
                    ? list.ToList()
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
                // The store refresh and the rebuild happen under one lock, so a reader never runs
                // between the two.
                ComponentStore.Refresh();
                LoadWebhooks();
                _initialized = true;
            }
        }

        private void EnsureInitialized()
        {
            // The flag is read first without the lock so later calls skip locking, then re-checked
            // inside the lock so two first callers load only once.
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
            var byName = new Dictionary<string, List<TalteRexComponentWebhook>>(StringComparer.OrdinalIgnoreCase);

            foreach (var webhook in ComponentStore.GetAllWebhooks())
            {
                // A null Name becomes empty and is skipped; surrounding spaces are trimmed before
                // validation and keying.
                var hookName = webhook.Name?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(hookName) || string.IsNullOrWhiteSpace(webhook.Action))
                {
                    Console.WriteLine($"[WebhookRegistry] Skipping webhook with empty Name/Action from {webhook.ComponentCode}");
                    continue;
                }

                if (!HookNamePattern.IsMatch(hookName))
                {
                    Console.WriteLine(
                        $"[WebhookRegistry] Invalid webhook Name '{hookName}' from {webhook.ComponentCode} " +
                        $"(must match ^[A-Z][A-Z0-9_]+$)");
                    continue;
                }

                if (!byName.TryGetValue(hookName, out var list))
                {
                    list = new List<TalteRexComponentWebhook>();
                    byName[hookName] = list;
                }

                // Skip exact duplicates (same component, action and order).
                var isDuplicateExecution = list.Any(h =>
                    h.ExecutionOrder == webhook.ExecutionOrder &&
                    string.Equals(h.ComponentCode, webhook.ComponentCode, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(h.Action, webhook.Action, StringComparison.OrdinalIgnoreCase));

                if (isDuplicateExecution)
                {
                    continue;
                }

                if (list.Any(h => h.ExecutionOrder == webhook.ExecutionOrder))
                {
                    Console.WriteLine(
                        $"[WebhookRegistry] Duplicate ExecutionOrder {webhook.ExecutionOrder} " +
                        $"for hook {hookName} (components: {string.Join(", ", list.Select(h => h.ComponentCode))}, {webhook.ComponentCode})");
                }

                list.Add(webhook);
                // Checked for every declaration that is kept, so a target used by several hooks is
                // warned about once per use.
                WarnIfPubliclyCallable(webhook);
            }

            foreach (var list in byName.Values)
            {
                list.Sort((a, b) => a.ExecutionOrder.CompareTo(b.ExecutionOrder));
            }

            // The fully built dictionary replaces the old one in a single assignment, so hooks no
            // longer declared disappear.
            _byName = byName;
            Console.WriteLine(
                $"[WebhookRegistry] Loaded {_byName.Values.Sum(v => v.Count)} webhook registrant(s) " +
                $"across {_byName.Count} hook name(s).");
        }

        /// <summary>
        /// Warns when a webhook chain target's Action has no bindings, or has a binding
        /// other than Webhook/Internal — such an action could be called directly and a
        /// caller could forge PreviousResult.
        /// </summary>
        private static void WarnIfPubliclyCallable(TalteRexComponentWebhook webhook)
        {
            // The action is matched by exact, case-sensitive name, while the duplicate check above
            // ignores case. If no action matches, nothing is logged.
            var action = (ComponentStore.GetAllActions() ?? new List<TalteRexComponentAction>())
                .FirstOrDefault(x => x != null && string.Equals(x.Name, webhook.Action, StringComparison.InvariantCulture));

            if (action == null)
            {
                return;
            }

            // Example: Bindings holding only Webhook or Internal entries pass quietly. Any other
            // protocol, a null binding, or an empty or null Bindings list counts as public.
            var hasPublicBinding = action.Bindings == null
                || action.Bindings.Count == 0
                || action.Bindings.Any(b => !string.Equals(b?.Protocol, "Webhook", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(b?.Protocol, "Internal", StringComparison.OrdinalIgnoreCase));

            if (hasPublicBinding)
            {
                Console.WriteLine(
                    $"[WebhookRegistry] WARNING: webhook target {webhook.Action} ({webhook.ComponentCode}) " +
                    "has a public binding. Set its Bindings to Protocol \"Webhook\" so it can't be called directly.");
            }
        }
    }
}
