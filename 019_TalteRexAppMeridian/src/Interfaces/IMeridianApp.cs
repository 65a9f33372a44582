/*
 * Declares the ten operations the Meridian app exposes. Each takes an untyped payload object and
 * returns a Task of APIResult, so reading and checking the payload falls to the implementation.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Meridian.Interfaces
{
    public interface IMeridianApp
    {
        Task<APIResult> GetWorkspace(object obj);
        Task<APIResult> SaveItem(object obj);
        Task<APIResult> DeleteItem(object obj);
        Task<APIResult> MoveItems(object obj);
        Task<APIResult> SetTaskState(object obj);
        Task<APIResult> SaveLink(object obj);
        Task<APIResult> DeleteLink(object obj);
        Task<APIResult> AnalyzeNote(object obj);
        Task<APIResult> SuggestNextSteps(object obj);
        Task<APIResult> GetBriefing(object obj);
    }
}
