/*
 * Keeps in-memory registries of apps, plugins and providers, keyed by name, so loaded components
 * can be registered, looked up and removed at runtime. Each kind has its own dictionary, so one
 * name can be used once per kind.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Core
{
    public class TalteRexComponentProxy : ITalteRexComponentProxy
    {
        private readonly Dictionary<string, ITalteRexApp> _loadedApps = new();
        private readonly Dictionary<string, ITalteRexPlugin> _loadedPlugins = new();
        private readonly Dictionary<string, ITalteRexProvider> _loadedProviders = new();

        public void RegisterApp(string name, ITalteRexApp app)
        {
            // Indexer assignment replaces any component already registered under the name instead
            // of throwing. A null name throws from the dictionary.
            _loadedApps[name] = app;
        }

        public void UnregisterApp(string name)
        {
            _loadedApps.Remove(name);
        }

        public ITalteRexApp? GetApp(string name)
        {
            // A missing name yields null rather than an exception, and the plugin and provider
            // lookups follow the same pattern.
            return _loadedApps.TryGetValue(name, out var app) ? app : null;
        }

        /// <summary>
        /// Returns the live value collection, so it reflects later registrations, and registering
        /// while enumerating it throws.
        /// </summary>
        public IEnumerable<ITalteRexApp> GetAllApps() => _loadedApps.Values;

        public void RegisterPlugin(string name, ITalteRexPlugin plugin)
        {
            _loadedPlugins[name] = plugin;
        }

        public void UnregisterPlugin(string name)
        {
            _loadedPlugins.Remove(name);
        }

        public ITalteRexPlugin? GetPlugin(string name)
        {
            return _loadedPlugins.TryGetValue(name, out var plugin) ? plugin : null;
        }

        public IEnumerable<ITalteRexPlugin> GetAllPlugins() => _loadedPlugins.Values;

        public void RegisterProvider(string name, ITalteRexProvider provider)
        {
            _loadedProviders[name] = provider;
        }

        public void UnregisterProvider(string name)
        {
            _loadedProviders.Remove(name);
        }

        public ITalteRexProvider? GetProvider(string name)
        {
            return _loadedProviders.TryGetValue(name, out var provider) ? provider : null;
        }

        public IEnumerable<ITalteRexProvider> GetAllProviders() => _loadedProviders.Values;
    }
}
