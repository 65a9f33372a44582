/*
 * Contract for the task module's operations. Each one takes an untyped request object and returns
 * an APIResult.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Tasks.Interfaces;

public interface ITasksApp
{
    Task<APIResult> GetTasks(object obj);
    Task<APIResult> InsertTask(object obj);
    Task<APIResult> UpdateTask(object obj);
    Task<APIResult> DeleteTask(object obj);

    Task<APIResult> GetNexusShareTargets(object obj);

    Task<APIResult> ShareToNexus(object obj);
}
