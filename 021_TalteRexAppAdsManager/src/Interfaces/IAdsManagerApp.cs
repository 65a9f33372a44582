/*
 * Service contract for the workspace app: projects, members and invites; users; the AI assistant;
 * connection status and syncing; campaigns, reports and conversion events. It also covers posts
 * from draft through approval to publishing or deletion, and campaign drafts through approval,
 * pause and resume. Every operation takes an untyped object and returns Task<APIResult>, so the
 * contract does not fix the request shape and each implementation must read it itself. RunSyncJob,
 * RunDailyJob and RunPublishJob share their names with the three jobs scheduled in AdsManagerJobs.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.AdsManager.Interfaces;

public interface IAdsManagerApp
{
    /// <summary>
    /// Six project operations declared on one line; an implementing class must still provide every
    /// one.
    /// </summary>
    Task<APIResult> GetProjects(object obj); Task<APIResult> GetProject(object obj); Task<APIResult> SaveProject(object obj); Task<APIResult> AddProjectMember(object obj); Task<APIResult> RemoveProjectMember(object obj); Task<APIResult> DeleteProject(object obj);
    /// <summary>
    /// The invite flow: sending and cancelling an invite, listing the caller's own invites, and
    /// responding to one.
    /// </summary>
    Task<APIResult> InviteProjectMember(object obj); Task<APIResult> CancelProjectInvite(object obj); Task<APIResult> GetMyInvites(object obj); Task<APIResult> RespondToInvite(object obj);
    Task<APIResult> GetUsers(object obj);
    Task<APIResult> ChatWithAssistant(object obj);
    Task<APIResult> ManageProjects(object obj);
    Task<APIResult> GetConnectionStatus(object obj);
    Task<APIResult> SyncNow(object obj);
    Task<APIResult> GetCampaigns(object obj);
    Task<APIResult> GetCampaignDetail(object obj);
    Task<APIResult> GetReports(object obj);
    Task<APIResult> SendDailyReport(object obj);
    Task<APIResult> SendConversionEvent(object obj);
    /// <summary>
    /// Job entry points kept beside the user-facing calls; they take the same untyped object as
    /// every other method.
    /// </summary>
    Task<APIResult> RunSyncJob(object obj);
    Task<APIResult> RunDailyJob(object obj);

    Task<APIResult> GetPostingStatus(object obj);
    Task<APIResult> UploadMedia(object obj);
    Task<APIResult> ListVideoStudioRenders(object obj);
    Task<APIResult> ImportVideoStudioRender(object obj);
    Task<APIResult> CreatePostDraft(object obj);
    Task<APIResult> UpdatePostDraft(object obj);
    Task<APIResult> PreviewPost(object obj);
    Task<APIResult> RequestApproval(object obj);
    Task<APIResult> GetPost(object obj);
    Task<APIResult> ListPosts(object obj);
    Task<APIResult> ApprovePost(object obj);
    Task<APIResult> RejectPost(object obj);
    Task<APIResult> CancelPost(object obj);
    Task<APIResult> DeletePublishedPost(object obj);
    Task<APIResult> DraftPosts(object obj);
    Task<APIResult> ApprovePosts(object obj);
    /// <summary>
    /// Entry point named after the five-minute publish job.
    /// </summary>
    Task<APIResult> RunPublishJob(object obj);

    Task<APIResult> ListCampaignDrafts(object obj);
    Task<APIResult> GetCampaignDraft(object obj);
    Task<APIResult> CreateCampaignDraft(object obj);
    Task<APIResult> UpdateCampaignDraft(object obj);
    Task<APIResult> RequestCampaignApproval(object obj);
    Task<APIResult> ApproveCampaign(object obj);
    Task<APIResult> RejectCampaign(object obj);
    Task<APIResult> CancelCampaignDraft(object obj);
    Task<APIResult> PauseCampaign(object obj);
    Task<APIResult> ResumeCampaign(object obj);

    /// <summary>
    /// Plural-named counterparts of the single-draft and single-approve campaign methods, matching
    /// DraftPosts and ApprovePosts for posts.
    /// </summary>
    Task<APIResult> DraftCampaigns(object obj);
    Task<APIResult> ApproveCampaigns(object obj);
}
