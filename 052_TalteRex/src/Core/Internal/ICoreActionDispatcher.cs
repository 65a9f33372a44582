/*
 * Internal contract that runs a JSON or form action for a given caller context. Each call can take
 * an earlier APIResult, which is null by default.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Internal;

internal interface ICoreActionDispatcher
{
    Task<APIResult> RunAction(
        ActionCallerContext actionCallerContext,
        TalteRexComponentActionRequest action,
        APIResult? previousActionResult = null);

    Task<APIResult> RunFormAction(
        ActionCallerContext context,
        TalteRexComponentFormActionRequest action,
        APIResult? previousActionResult = null);
}
