/*
 * Pairs a component action with the binding that exposes it, identified by action name, component
 * code and binding key. ActionBindingResponseWriter reads Binding.ResponseMapping from it.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Protocols;

public sealed class RegisteredActionBinding
{
    public string ActionName { init; get; } = "";
    public string ComponentCode { init; get; } = "";
    public TalteRexComponentAction Action { init; get; }
        = new TalteRexComponentAction();
    public TalteRexComponentActionBinding Binding { init; get; }
        = new TalteRexComponentActionBinding();
    public string BindingKey { init; get; } = "";
}
