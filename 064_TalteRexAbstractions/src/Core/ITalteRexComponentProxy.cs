/*
 * Declares a registry keyed by name. It repeats the same register, unregister, single lookup and
 * list-all operations for apps, plugins and providers.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Core
{
    public interface ITalteRexComponentProxy
    {
        void RegisterApp(string name, ITalteRexApp app);
        void UnregisterApp(string name);
        ITalteRexApp GetApp(string name);
        IEnumerable<ITalteRexApp> GetAllApps();

        void RegisterPlugin(string name, ITalteRexPlugin plugin);
        void UnregisterPlugin(string name);
        ITalteRexPlugin GetPlugin(string name);
        IEnumerable<ITalteRexPlugin> GetAllPlugins();

        void RegisterProvider(string name, ITalteRexProvider provider);
        void UnregisterProvider(string name);
        ITalteRexProvider GetProvider(string name);
        IEnumerable<ITalteRexProvider> GetAllProviders();
    }
}
