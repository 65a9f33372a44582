using System.Collections.Generic;

namespace TalteRex.Core.Protocols
{
    /// <summary>
    /// Read-only inventory of webhook handlers, looked up by hook name.
    /// </summary>
    public interface IWebhookRegistry
    {
        /// <summary>Returns all distinct webhook hook names.</summary>
        IReadOnlyList<string> GetHookNames();

        /// <summary>Returns all webhook handlers for a specific hook name.</summary>
        IReadOnlyList<TalteRex.Abstractions.Core.TalteRexComponentWebhook> GetHandlers(string hookName);

        /// <summary>Refreshes the registry with any dynamically added components.</summary>
        void Refresh();
    }
}
