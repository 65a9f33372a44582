/*
 * Declares the plug-in's full set of operations: projects, membership and invitations, assistant
 * chat, connection status and report sync, campaigns and reports, conversion events, the post
 * drafting, approval and publishing workflow, and entry points for the scheduled jobs. Every
 * operation takes one dynamic argument and returns an APIResult asynchronously, so all of them
 * share one calling shape.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.MetaAds.Interfaces
{
    public interface IMetaAdsApp
    {
        /// <summary>
        /// The argument is dynamic, so member access on it binds at run time, and a missing or
        /// misnamed field surfaces only when the implementation reads it.
        /// </summary>
        Task<APIResult> GetProjects(dynamic obj);
        Task<APIResult> GetProject(dynamic obj);
        Task<APIResult> SaveProject(dynamic obj);
        Task<APIResult> AddProjectMember(dynamic obj);
        Task<APIResult> RemoveProjectMember(dynamic obj);
        Task<APIResult> DeleteProject(dynamic obj);
        Task<APIResult> InviteProjectMember(dynamic obj);
        Task<APIResult> CancelProjectInvite(dynamic obj);
        Task<APIResult> GetMyInvites(dynamic obj);
        Task<APIResult> RespondToInvite(dynamic obj);
        Task<APIResult> GetUsers(dynamic obj);
        Task<APIResult> ChatWithAssistant(dynamic obj);
        Task<APIResult> ManageProjects(dynamic obj);
        Task<APIResult> GetConnectionStatus(dynamic obj);
        Task<APIResult> SyncNow(dynamic obj);
        Task<APIResult> GetCampaigns(dynamic obj);
        Task<APIResult> GetCampaignDetail(dynamic obj);
        Task<APIResult> GetReports(dynamic obj);
        Task<APIResult> SendDailyReport(dynamic obj);
        Task<APIResult> SendConversionEvent(dynamic obj);
        /// <summary>
        /// Job entry points share the same dynamic signature as the user-facing operations.
        /// </summary>
        Task<APIResult> RunSyncJob(dynamic obj);
        Task<APIResult> RunDailyJob(dynamic obj);
        Task<APIResult> GetPostingStatus(dynamic obj);
        Task<APIResult> UploadMedia(dynamic obj);
        Task<APIResult> CreatePostDraft(dynamic obj);
        Task<APIResult> UpdatePostDraft(dynamic obj);
        Task<APIResult> PreviewPost(dynamic obj);
        Task<APIResult> RequestApproval(dynamic obj);
        Task<APIResult> GetPost(dynamic obj);
        Task<APIResult> ListPosts(dynamic obj);
        Task<APIResult> ApprovePost(dynamic obj);
        Task<APIResult> RejectPost(dynamic obj);
        Task<APIResult> CancelPost(dynamic obj);
        Task<APIResult> DeletePublishedPost(dynamic obj);
        Task<APIResult> DraftPosts(dynamic obj);
        Task<APIResult> ApprovePosts(dynamic obj);
        Task<APIResult> RunPublishJob(dynamic obj);
    }
}
