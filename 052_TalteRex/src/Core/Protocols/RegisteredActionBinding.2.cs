/*
 * Immutable entry for one registered binding: the action, its component code, the binding settings
 * and a key built from name, protocol and position.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Protocols;

public sealed class RegisteredActionBinding
{
    public string ActionName { get; init; } = "";

    public string ComponentCode { get; init; } = "";

    public TalteRexComponentAction Action { get; init; } = new();

    public TalteRexComponentActionBinding Binding { get; init; } = new();

    public string BindingKey { get; init; } = "";
}
