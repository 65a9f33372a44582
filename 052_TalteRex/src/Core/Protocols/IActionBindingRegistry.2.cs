/*
 * Declares read-only queries over registered action bindings, by action name or by transport (HTTP
 * REST or SSE), plus a Refresh call.
 */
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Protocols
{
    public interface IActionBindingRegistry
    {
        IReadOnlyList<RegisteredActionBinding> GetAllBindings();
        IReadOnlyList<RegisteredActionBinding> GetBindingsForAction(string actionName);
        /// <summary>
        /// The result is nullable, so callers must handle an action that has no default binding.
        /// </summary>
        RegisteredActionBinding? GetDefaultBinding(string actionName);
        IReadOnlyList<RegisteredActionBinding> GetHttpRestBindings();
        IReadOnlyList<RegisteredActionBinding> GetSseBindings();
        void Refresh();
    }
}
