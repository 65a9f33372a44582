/*
 * Contract for the authorization provider. HasInstanceAccess has a default body, so an
 * implementation that leaves it out answers with the UNAUTHORIZED_ACCESS error result.
 */
using TalteRex.Abstractions.Core;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Providers.Authorization
{    
    public interface IAuthorizationProvider
    {
        Task<APIResult> IsActionAllowed(dynamic obj);
        Task<APIResult> GetAllowedActions();
        Task<APIResult> GetAllowedActionsForUser(dynamic obj);
        Task<APIResult> HasInstanceAccess(dynamic obj) => Task.FromResult(ErrorCodes.Get().Authorization().UNAUTHORIZED_ACCESS.GetAPIResult(""));
    }
}
