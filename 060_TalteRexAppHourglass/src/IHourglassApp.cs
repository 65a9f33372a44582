/*
 * Declares the Hourglass app's asynchronous operations as one contract, grouped by area. Every
 * member takes a single untyped object and returns a Task of APIResult, so callers use the same
 * shape for any operation and read the outcome from the result, not from a typed return value.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Hourglass
{
    public interface IHourglassApp
    {
        // Projects
        Task<APIResult> GetProjects(object obj);

        // Work Items
        Task<APIResult> GetWorkItems(object obj);

        // Sprints
        Task<APIResult> GetSprints(object obj);

        // Per-user project scope
        Task<APIResult> GetUserProjects(object obj);

        Task<APIResult> GetMyProjects(object obj);

        // Reference-data / bootstrap
        Task<APIResult> GetBootstrap(object obj);
        Task<APIResult> GetLookup(object obj);
        Task<APIResult> GetUsers(object obj);

        // CRUD
        Task<APIResult> InsertRecord(object obj);
        /// <summary>
        /// No parameter names the record kind, so anything that selects what to update or delete
        /// must travel inside the argument object.
        /// </summary>
        Task<APIResult> UpdateRecord(object obj);
        Task<APIResult> DeleteRecord(object obj);

        // Per-user project assignment
        Task<APIResult> AssignUserProject(object obj);
        Task<APIResult> RemoveUserProject(object obj);

        // Per-work-item activity
        Task<APIResult> GetWorkItemComments(object obj);
        Task<APIResult> GetWorkItemHistory(object obj);
        Task<APIResult> GetWorkItemAttachments(object obj);
        /// <summary>
        /// Any file content must come back inside APIResult, since the contract has no stream or
        /// byte return type.
        /// </summary>
        Task<APIResult> DownloadAttachment(object obj);

        Task<APIResult> GetWorkItemLinks(object obj);

        // Timesheets
        Task<APIResult> GetTimesheets(object obj);

        Task<APIResult> GetHrTimesheets(object obj);

        // Sharing
        Task<APIResult> GetNexusShareTargets(object obj);
        Task<APIResult> ShareToNexus(object obj);

        // Source-control webhooks
        Task<APIResult> HandleSourceControlWebhook(object obj);

        // Source-control lookups
        Task<APIResult> GetSourceControlSites(object obj);
        Task<APIResult> GetSourceControlRepositories(object obj);

        // Project repositories
        Task<APIResult> GetProjectRepositories(object obj);
        /// <summary>
        /// Both the project and the repository must be identified inside the one argument object.
        /// </summary>
        Task<APIResult> AddProjectRepository(object obj);
        Task<APIResult> RemoveProjectRepository(object obj);
    }
}
