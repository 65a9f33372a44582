/*
 * Declares lookups of webhook handlers by hook name and of all hook names, plus a Refresh call.
 */
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Protocols
{
    public interface IWebhookRegistry
    {
        IReadOnlyList<TalteRexComponentWebhook> GetHandlers(string hookName);
        IReadOnlyList<string> GetHookNames();
        void Refresh();
    }
}
