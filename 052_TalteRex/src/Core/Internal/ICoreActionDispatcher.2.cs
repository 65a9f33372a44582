/*
 * Declares the internal contract for running a component action or a form action, each completing
 * with an APIResult.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Protocols;

namespace TalteRex.Core.Internal
{
    internal interface ICoreActionDispatcher
    {
        /// <summary>
        /// previousActionResult defaults to null, so callers with no earlier result can omit it.
        /// </summary>
        Task<APIResult> RunAction(
            ActionCallerContext actionCallerContext,
            TalteRexComponentActionRequest action,
            APIResult? previousActionResult = null);

        Task<APIResult> RunFormAction(
            ActionCallerContext context,
            TalteRexComponentFormActionRequest action,
            APIResult? previousActionResult = null);

    }
}
