/*
 * The error and success codes the app answers with. Code holds the bare name and Message adds the
 * app's prefix, so DATA_NOT_VALID reads OBROVIK_APP_META_ADS_DATA_NOT_VALID.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.MetaAds
{
    /// <summary>
    /// Holds every error code the app can answer with as readonly instance fields. Each new
    /// instance therefore builds its own full set of all forty ErrorCode objects when it is
    /// constructed.
    /// </summary>
    public class MetaAdsAppErrorCodes
    {
        /// <summary>
        /// Builds one code from its bare name. The name goes into Code unchanged and, with the
        /// prefix added, into Message, so "NOT_FOUND" gives the Message
        /// "OBROVIK_APP_META_ADS_NOT_FOUND". Extra information starts as null, and Type is
        /// "MetaAds" for every entry.
        /// </summary>
        private static ErrorCode Code(string code) => new() { Code = code, Message = "OBROVIK_APP_META_ADS_" + code, AdditionalErrorInformation = null, Type = "MetaAds" };

        /// <summary>
        /// Each field passes its own name as the string argument. That string, not the field name,
        /// is what ends up in a result, so keep the two identical when adding a code.
        /// </summary>
        public readonly ErrorCode ALREADY_INVITED = Code("ALREADY_INVITED");
        public readonly ErrorCode ALREADY_MEMBER = Code("ALREADY_MEMBER");
        public readonly ErrorCode APPROVAL_CONTENT_CHANGED = Code("APPROVAL_CONTENT_CHANGED");
        public readonly ErrorCode APPROVE_NOT_ALLOWED = Code("APPROVE_NOT_ALLOWED");
        public readonly ErrorCode CREATE_FORBIDDEN = Code("CREATE_FORBIDDEN");
        public readonly ErrorCode DAILY_LIMIT_REACHED = Code("DAILY_LIMIT_REACHED");
        public readonly ErrorCode DATA_NOT_VALID = Code("DATA_NOT_VALID");
        public readonly ErrorCode DELETE_FAILED = Code("DELETE_FAILED");
        public readonly ErrorCode DRAFT_NOT_ALLOWED = Code("DRAFT_NOT_ALLOWED");
        public readonly ErrorCode EMAIL_NOT_VALID = Code("EMAIL_NOT_VALID");
        public readonly ErrorCode IG_QUOTA_EXHAUSTED = Code("IG_QUOTA_EXHAUSTED");
        public readonly ErrorCode INVITE_NOT_FOUND = Code("INVITE_NOT_FOUND");
        public readonly ErrorCode LEAD_NOT_FOUND = Code("LEAD_NOT_FOUND");
        public readonly ErrorCode LLM_NOT_AVAILABLE = Code("LLM_NOT_AVAILABLE");
        public readonly ErrorCode MEDIA_DOWNLOAD_FAILED = Code("MEDIA_DOWNLOAD_FAILED");
        public readonly ErrorCode MEDIA_FORMAT_NOT_SUPPORTED = Code("MEDIA_FORMAT_NOT_SUPPORTED");
        public readonly ErrorCode MEDIA_INVALID_FOR_TARGET = Code("MEDIA_INVALID_FOR_TARGET");
        public readonly ErrorCode MEDIA_NOT_FOUND = Code("MEDIA_NOT_FOUND");
        public readonly ErrorCode MEDIA_TOO_LARGE = Code("MEDIA_TOO_LARGE");
        public readonly ErrorCode META_AUTH_FAILED = Code("META_AUTH_FAILED");
        public readonly ErrorCode META_RATE_LIMITED = Code("META_RATE_LIMITED");
        /// <summary>
        /// The Meta failures share this family of names: an auth failure, a rate limit, a missing
        /// permission, and this general code for any other Meta error.
        /// </summary>
        public readonly ErrorCode META_ERROR = Code("META_ERROR");
        public readonly ErrorCode META_PERMISSION_MISSING = Code("META_PERMISSION_MISSING");
        public readonly ErrorCode NOT_CONFIGURED = Code("NOT_CONFIGURED");
        public readonly ErrorCode NOT_FOUND = Code("NOT_FOUND");
        public readonly ErrorCode NOT_SIGNED_IN = Code("NOT_SIGNED_IN");
        public readonly ErrorCode POST_NOT_EDITABLE = Code("POST_NOT_EDITABLE");
        public readonly ErrorCode POST_NOT_FOUND = Code("POST_NOT_FOUND");
        public readonly ErrorCode POST_NOT_VALID = Code("POST_NOT_VALID");
        public readonly ErrorCode PROJECT_ACCESS_DENIED = Code("PROJECT_ACCESS_DENIED");
        public readonly ErrorCode PROJECT_REQUIRED = Code("PROJECT_REQUIRED");
        public readonly ErrorCode PUBLISH_TIME_OUTSIDE_WINDOW = Code("PUBLISH_TIME_OUTSIDE_WINDOW");
        public readonly ErrorCode REJECTION_REASON_REQUIRED = Code("REJECTION_REASON_REQUIRED");
        public readonly ErrorCode REQUIRED_FIELD_MISSING = Code("REQUIRED_FIELD_MISSING");
        public readonly ErrorCode SAVE_FAILED = Code("SAVE_FAILED");
        public readonly ErrorCode SELF_APPROVAL_NOT_ALLOWED = Code("SELF_APPROVAL_NOT_ALLOWED");
        public readonly ErrorCode STORAGE_NOT_AVAILABLE = Code("STORAGE_NOT_AVAILABLE");
        public readonly ErrorCode SYNC_IN_PROGRESS = Code("SYNC_IN_PROGRESS");
        public readonly ErrorCode TARGET_NOT_ALLOWED = Code("TARGET_NOT_ALLOWED");
        public readonly ErrorCode USER_NOT_FOUND = Code("USER_NOT_FOUND");
    }

    /// <summary>
    /// Hangs the app's error codes off the shared ErrorCodes object, so a lookup reads as
    /// ErrorCodes.Get().MetaAdsApp() followed by the code's field.
    /// </summary>
    public static class MetaAdsAppErrorCodeExtension
    {
        /// <summary>
        /// The ec argument is never read. Every call returns a fresh MetaAdsAppErrorCodes, so each
        /// lookup constructs all forty codes again just to use one of them.
        /// </summary>
        public static MetaAdsAppErrorCodes MetaAdsApp(this ErrorCodes ec) => new();
    }

    /// <summary>
    /// Mirrors the error-code class for successful outcomes, with thirty-one readonly SuccessCode
    /// fields that are built again for each instance.
    /// </summary>
    public class MetaAdsAppSuccessCodes
    {
        /// <summary>
        /// Uses the same prefixing as the error side, so "POST_SAVED" gives the Message
        /// "OBROVIK_APP_META_ADS_POST_SAVED". AdditionalSuccessInformation starts as null, and Type
        /// is "MetaAds" here as well.
        /// </summary>
        private static SuccessCode Code(string code) => new() { Code = code, Message = "OBROVIK_APP_META_ADS_" + code, AdditionalSuccessInformation = null, Type = "MetaAds" };

        /// <summary>
        /// As with the errors, the string argument repeats the field name and is the value that a
        /// returned result carries.
        /// </summary>
        public readonly SuccessCode APPROVAL_REQUESTED = Code("APPROVAL_REQUESTED");
        public readonly SuccessCode ASSISTANT_REPLIED = Code("ASSISTANT_REPLIED");
        public readonly SuccessCode CAMPAIGNS_LOADED = Code("CAMPAIGNS_LOADED");
        public readonly SuccessCode CAMPAIGN_LOADED = Code("CAMPAIGN_LOADED");
        public readonly SuccessCode CONNECTION_CHECKED = Code("CONNECTION_CHECKED");
        public readonly SuccessCode INVITES_LOADED = Code("INVITES_LOADED");
        public readonly SuccessCode INVITE_ACCEPTED = Code("INVITE_ACCEPTED");
        public readonly SuccessCode INVITE_CANCELLED = Code("INVITE_CANCELLED");
        public readonly SuccessCode INVITE_DECLINED = Code("INVITE_DECLINED");
        public readonly SuccessCode INVITE_SENT = Code("INVITE_SENT");
        public readonly SuccessCode MEDIA_UPLOADED = Code("MEDIA_UPLOADED");
        public readonly SuccessCode MEMBER_ADDED = Code("MEMBER_ADDED");
        public readonly SuccessCode MEMBER_REMOVED = Code("MEMBER_REMOVED");
        public readonly SuccessCode POSTING_STATUS_LOADED = Code("POSTING_STATUS_LOADED");
        public readonly SuccessCode POSTS_LOADED = Code("POSTS_LOADED");
        public readonly SuccessCode POST_APPROVED = Code("POST_APPROVED");
        public readonly SuccessCode POST_CANCELLED = Code("POST_CANCELLED");
        public readonly SuccessCode POST_DELETED = Code("POST_DELETED");
        public readonly SuccessCode POST_LOADED = Code("POST_LOADED");
        public readonly SuccessCode POST_PREVIEWED = Code("POST_PREVIEWED");
        public readonly SuccessCode POST_REJECTED = Code("POST_REJECTED");
        public readonly SuccessCode POST_SAVED = Code("POST_SAVED");
        public readonly SuccessCode PROJECTS_LOADED = Code("PROJECTS_LOADED");
        public readonly SuccessCode PROJECT_DELETED = Code("PROJECT_DELETED");
        public readonly SuccessCode PROJECT_LOADED = Code("PROJECT_LOADED");
        public readonly SuccessCode PROJECT_SAVED = Code("PROJECT_SAVED");
        public readonly SuccessCode PUBLISH_RUN_COMPLETED = Code("PUBLISH_RUN_COMPLETED");
        public readonly SuccessCode REPORTS_LOADED = Code("REPORTS_LOADED");
        public readonly SuccessCode REPORT_CREATED = Code("REPORT_CREATED");
        public readonly SuccessCode SYNC_COMPLETED = Code("SYNC_COMPLETED");
        public readonly SuccessCode USERS_LOADED = Code("USERS_LOADED");
    }

    /// <summary>
    /// Attaches the success codes to the shared SuccessCodes object, in the same way the error
    /// extension does for ErrorCodes.
    /// </summary>
    public static class MetaAdsAppSuccessCodeExtension
    {
        /// <summary>
        /// The sc argument is unused, like ec on the error side. Each call builds a new instance
        /// holding every success code, so nothing is shared between lookups.
        /// </summary>
        public static MetaAdsAppSuccessCodes MetaAdsApp(this SuccessCodes sc) => new();
    }
}
