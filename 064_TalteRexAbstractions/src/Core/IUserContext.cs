/*
 * Declares a per-user context whose UserId may be null, plus runners for actions and form actions.
 */
using System;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Core
{
    public interface IUserContext
    {
        Guid? UserId { get; }
        Task<APIResult> RunAction(TalteRexComponentActionRequest action);
        Task<APIResult> RunFormAction(TalteRexComponentFormActionRequest action);
    }
}
