/*
 * Defines the success codes the app returns, built the same way as its error codes and with the
 * same message prefix. The extension on SuccessCodes returns a fresh AdsManagerAppSuccessCodes on
 * each call, so SuccessCodes.Get().AdsManagerApp().EVENT_SENT builds the full set before one field
 * is read. The chosen code is handed to SuccessCodesExtensions.GetAPIResult together with a result
 * dictionary.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.AdsManager
{
    /// <summary>
    /// Success codes returned by this app.
    /// </summary>
    public class AdsManagerAppSuccessCodes
    {
        /// <summary>
        /// Message is "OBROVIK_APP_ADS_MANAGER_" plus the bare name, so "EVENT_SENT" gives
        /// "OBROVIK_APP_ADS_MANAGER_EVENT_SENT". Type is "AdsManager", AdditionalSuccessInformation
        /// starts null, and each call yields a new SuccessCode.
        /// </summary>
        private static SuccessCode Code(string code) => new() { Code = code, Message = "OBROVIK_APP_ADS_MANAGER_" + code, AdditionalSuccessInformation = null, Type = "AdsManager" };

        /// <summary>
        /// Each string equals its field name; renaming a field leaves Code and Message unchanged
        /// unless the string is edited too.
        /// </summary>
        public readonly SuccessCode CONNECTION_CHECKED = Code("CONNECTION_CHECKED");
        public readonly SuccessCode SYNC_COMPLETED = Code("SYNC_COMPLETED");
        public readonly SuccessCode CAMPAIGNS_LOADED = Code("CAMPAIGNS_LOADED");
        public readonly SuccessCode CAMPAIGN_LOADED = Code("CAMPAIGN_LOADED");
        public readonly SuccessCode REPORTS_LOADED = Code("REPORTS_LOADED");
        public readonly SuccessCode REPORT_CREATED = Code("REPORT_CREATED");
        /// <summary>
        /// Returned after a conversion event is posted, with a dictionary carrying EventsReceived,
        /// FbTraceId and Test.
        /// </summary>
        public readonly SuccessCode EVENT_SENT = Code("EVENT_SENT");
        public readonly SuccessCode PROJECTS_LOADED = Code("PROJECTS_LOADED");
        public readonly SuccessCode PROJECT_LOADED = Code("PROJECT_LOADED");
        public readonly SuccessCode PROJECT_SAVED = Code("PROJECT_SAVED");
        public readonly SuccessCode PROJECT_DELETED = Code("PROJECT_DELETED");
        public readonly SuccessCode MEMBER_ADDED = Code("MEMBER_ADDED");
        public readonly SuccessCode MEMBER_REMOVED = Code("MEMBER_REMOVED");
        public readonly SuccessCode ASSISTANT_REPLIED = Code("ASSISTANT_REPLIED");
        public readonly SuccessCode USERS_LOADED = Code("USERS_LOADED");
        public readonly SuccessCode INVITE_SENT = Code("INVITE_SENT");
        public readonly SuccessCode INVITE_CANCELLED = Code("INVITE_CANCELLED");
        public readonly SuccessCode INVITES_LOADED = Code("INVITES_LOADED");
        public readonly SuccessCode INVITE_ACCEPTED = Code("INVITE_ACCEPTED");
        public readonly SuccessCode INVITE_DECLINED = Code("INVITE_DECLINED");
        public readonly SuccessCode POSTING_STATUS_LOADED = Code("POSTING_STATUS_LOADED");
        public readonly SuccessCode VIDEO_STUDIO_RENDERS_LOADED = Code("VIDEO_STUDIO_RENDERS_LOADED");
        public readonly SuccessCode MEDIA_UPLOADED = Code("MEDIA_UPLOADED");
        public readonly SuccessCode POST_SAVED = Code("POST_SAVED");
        public readonly SuccessCode POST_PREVIEWED = Code("POST_PREVIEWED");
        public readonly SuccessCode APPROVAL_REQUESTED = Code("APPROVAL_REQUESTED");
        public readonly SuccessCode POST_LOADED = Code("POST_LOADED");
        public readonly SuccessCode POSTS_LOADED = Code("POSTS_LOADED");
        public readonly SuccessCode POST_APPROVED = Code("POST_APPROVED");
        public readonly SuccessCode POST_REJECTED = Code("POST_REJECTED");
        public readonly SuccessCode POST_CANCELLED = Code("POST_CANCELLED");
        public readonly SuccessCode POST_DELETED = Code("POST_DELETED");
        public readonly SuccessCode PUBLISH_RUN_COMPLETED = Code("PUBLISH_RUN_COMPLETED");
        public readonly SuccessCode CAMPAIGN_DRAFT_SAVED = Code("CAMPAIGN_DRAFT_SAVED");
        public readonly SuccessCode CAMPAIGN_DRAFTS_LOADED = Code("CAMPAIGN_DRAFTS_LOADED");
        public readonly SuccessCode CAMPAIGN_APPROVAL_REQUESTED = Code("CAMPAIGN_APPROVAL_REQUESTED");
        public readonly SuccessCode CAMPAIGN_APPROVED = Code("CAMPAIGN_APPROVED");
        public readonly SuccessCode CAMPAIGN_REJECTED = Code("CAMPAIGN_REJECTED");
        public readonly SuccessCode CAMPAIGN_CANCELLED = Code("CAMPAIGN_CANCELLED");
        public readonly SuccessCode CAMPAIGN_PAUSED = Code("CAMPAIGN_PAUSED");
        public readonly SuccessCode CAMPAIGN_RESUMED = Code("CAMPAIGN_RESUMED");
    }

    public static class AdsManagerAppSuccessCodeExtension
    {
        /// <summary>
        /// sc is unused; returning a new object each call means no SuccessCode instance is shared
        /// across results.
        /// </summary>
        public static AdsManagerAppSuccessCodes AdsManagerApp(this SuccessCodes sc) => new();
    }
}
