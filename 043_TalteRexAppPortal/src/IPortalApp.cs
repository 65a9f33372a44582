/*
 * Declares every operation the portal exposes, covering attendance, leave, holidays, lookups,
 * users and sharing into Nexus. Each operation takes a single untyped object and returns a task of
 * APIResult. As a result, the request shape is not checked at compile time, and success or failure
 * comes back in the result rather than through the method's signature. Several operation names
 * match request classes in the Models namespace.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Portal;

public interface IPortalApp
{
    // Generic
    Task<APIResult> GetCheckIns(object obj);
    Task<APIResult> InsertCheckIn(object obj);
    Task<APIResult> GetCheckOuts(object obj);
    Task<APIResult> InsertCheckOut(object obj);
    Task<APIResult> GetLeaves(object obj);
    Task<APIResult> InsertLeave(object obj);
    Task<APIResult> GetLookup(object obj);
    Task<APIResult> GetLookups(object obj);

    // New
    Task<APIResult> GetAllCheckIns(object obj);
    Task<APIResult> GetAllCheckOuts(object obj);
    Task<APIResult> GetAllLeaves(object obj);
    Task<APIResult> GetLeaveStatuses(object obj);
    Task<APIResult> GetUsers(object obj);
    Task<APIResult> ApproveCheckIn(object obj);
    Task<APIResult> ApproveCheckOut(object obj);
    Task<APIResult> SaveHoliday(object obj);
    Task<APIResult> DeleteHoliday(object obj);
    Task<APIResult> SaveLookup(object obj);
    Task<APIResult> DeleteLookup(object obj);
    Task<APIResult> UpdateLeaveStatus(object obj);

    // Share an app item into a Nexus channel or DM
    Task<APIResult> GetNexusShareTargets(object obj);
    Task<APIResult> ShareToNexus(object obj);
}
