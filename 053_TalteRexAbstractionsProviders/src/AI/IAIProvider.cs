/*
 * Host-facing AI entry point that takes an untyped request object and returns an APIResult.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.AI;

/// <summary>Interface defining standard AI operations.</summary>
public interface IAIProvider
{
    Task<APIResult> Execute(object obj);
}
