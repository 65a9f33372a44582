using System.Collections.Generic;

namespace TalteRex.Core.Protocols
{
    /// <summary>
    /// Read-only inventory of protocol-backed action bindings.
    /// </summary>
    public interface IActionBindingRegistry
    {
        /// <summary>Returns all action bindings from all registered components.</summary>
        IReadOnlyList<RegisteredActionBinding> GetAllBindings();

        /// <summary>Returns all bindings for a specific action name.</summary>
        IReadOnlyList<RegisteredActionBinding> GetBindingsForAction(string actionName);

        /// <summary>Returns the default binding for a specific action name (or null).</summary>
        RegisteredActionBinding? GetDefaultBinding(string actionName);

        /// <summary>Returns all bindings using the HTTP REST protocol.</summary>
        IReadOnlyList<RegisteredActionBinding> GetHttpRestBindings();

        /// <summary>Returns all bindings using the SSE protocol.</summary>
        IReadOnlyList<RegisteredActionBinding> GetSseBindings();

        /// <summary>Returns all bindings using the WebSocket protocol.</summary>
        IReadOnlyList<RegisteredActionBinding> GetWebSocketBindings();

        /// <summary>Refreshes the registry with any dynamically added components.</summary>
        void Refresh();
    }
}
