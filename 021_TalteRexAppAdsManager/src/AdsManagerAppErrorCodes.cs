/*
 * Defines every error code the app raises, each built by one factory with a uniform message key.
 * The extension on ErrorCodes returns a fresh AdsManagerAppErrorCodes, so each
 * ErrorCodes.Get().AdsManagerApp() access builds the whole set anew and the caller reads one field
 * from it. The app passes these codes to Fail, often with the name of the offending field, as in
 * DATA_NOT_VALID with "Url".
 */
using TalteRex.Abstractions.Core;


namespace TalteRex.App.AdsManager
{
    /// <summary>
    /// Every user-facing error thrown by this app.
    /// </summary>
    public class AdsManagerAppErrorCodes
    {
        /// <summary>
        /// Code holds the bare name and Message prefixes it, so "DATA_NOT_VALID" gives the Message
        /// "OBROVIK_APP_ADS_MANAGER_DATA_NOT_VALID". Type is always "AdsManager",
        /// AdditionalErrorInformation starts null, and each call returns a new ErrorCode.
        /// </summary>
        private static ErrorCode Code(string code) => new() { Code = code, Message = "OBROVIK_APP_ADS_MANAGER_" + code, AdditionalErrorInformation = null, Type = "AdsManager" };

        /// <summary>
        /// Each string matches its field name, and that string, not the field, is what ends up in
        /// Code and Message. No name here is shared with a success code, so every prefixed message
        /// key stays unique.
        /// </summary>
        public readonly ErrorCode DATA_NOT_VALID = Code("DATA_NOT_VALID");
        /// <summary>
        /// Raised with the missing field's name, such as EventName or EventId, or Url when neither
        /// media source is given.
        /// </summary>
        public readonly ErrorCode REQUIRED_FIELD_MISSING = Code("REQUIRED_FIELD_MISSING");
        public readonly ErrorCode NOT_SIGNED_IN = Code("NOT_SIGNED_IN");
        /// <summary>
        /// Raised when the project's Meta credentials lack a pixel id, naming PixelId.
        /// </summary>
        public readonly ErrorCode NOT_CONFIGURED = Code("NOT_CONFIGURED");
        public readonly ErrorCode META_AUTH_FAILED = Code("META_AUTH_FAILED");
        public readonly ErrorCode META_RATE_LIMITED = Code("META_RATE_LIMITED");
        public readonly ErrorCode META_ERROR = Code("META_ERROR");
        public readonly ErrorCode NOT_FOUND = Code("NOT_FOUND");
        public readonly ErrorCode SYNC_IN_PROGRESS = Code("SYNC_IN_PROGRESS");
        public readonly ErrorCode NO_RECIPIENTS = Code("NO_RECIPIENTS");
        public readonly ErrorCode SAVE_FAILED = Code("SAVE_FAILED");
        public readonly ErrorCode PROJECT_ACCESS_DENIED = Code("PROJECT_ACCESS_DENIED");
        public readonly ErrorCode PROJECT_REQUIRED = Code("PROJECT_REQUIRED");
        public readonly ErrorCode PROJECT_MANAGER_ONLY = Code("PROJECT_MANAGER_ONLY");
        public readonly ErrorCode USER_NOT_FOUND = Code("USER_NOT_FOUND");
        public readonly ErrorCode LLM_NOT_AVAILABLE = Code("LLM_NOT_AVAILABLE");
        public readonly ErrorCode ALREADY_MEMBER = Code("ALREADY_MEMBER");
        public readonly ErrorCode PROJECT_NAME_TAKEN = Code("PROJECT_NAME_TAKEN");
        public readonly ErrorCode EMAIL_NOT_VALID = Code("EMAIL_NOT_VALID");
        public readonly ErrorCode ALREADY_INVITED = Code("ALREADY_INVITED");
        public readonly ErrorCode INVITE_NOT_FOUND = Code("INVITE_NOT_FOUND");
        public readonly ErrorCode POST_NOT_FOUND = Code("POST_NOT_FOUND");
        public readonly ErrorCode POST_NOT_EDITABLE = Code("POST_NOT_EDITABLE");
        public readonly ErrorCode APPROVAL_CONTENT_CHANGED = Code("APPROVAL_CONTENT_CHANGED");
        public readonly ErrorCode POST_NOT_VALID = Code("POST_NOT_VALID");
        public readonly ErrorCode MEDIA_INVALID_FOR_TARGET = Code("MEDIA_INVALID_FOR_TARGET");
        public readonly ErrorCode MEDIA_NOT_FOUND = Code("MEDIA_NOT_FOUND");
        public readonly ErrorCode MEDIA_DOWNLOAD_FAILED = Code("MEDIA_DOWNLOAD_FAILED");
        public readonly ErrorCode VIDEO_STUDIO_NOT_AVAILABLE = Code("VIDEO_STUDIO_NOT_AVAILABLE");
        public readonly ErrorCode RENDER_NOT_READY = Code("RENDER_NOT_READY");
        public readonly ErrorCode MEDIA_TOO_LARGE = Code("MEDIA_TOO_LARGE");
        public readonly ErrorCode MEDIA_FORMAT_NOT_SUPPORTED = Code("MEDIA_FORMAT_NOT_SUPPORTED");
        public readonly ErrorCode STORAGE_NOT_AVAILABLE = Code("STORAGE_NOT_AVAILABLE");
        public readonly ErrorCode STORAGE_FAILED = Code("STORAGE_FAILED");
        public readonly ErrorCode IG_QUOTA_EXHAUSTED = Code("IG_QUOTA_EXHAUSTED");
        public readonly ErrorCode META_PERMISSION_MISSING = Code("META_PERMISSION_MISSING");
        public readonly ErrorCode PUBLISH_TIME_OUTSIDE_WINDOW = Code("PUBLISH_TIME_OUTSIDE_WINDOW");
        public readonly ErrorCode DAILY_LIMIT_REACHED = Code("DAILY_LIMIT_REACHED");
        public readonly ErrorCode TARGET_NOT_ALLOWED = Code("TARGET_NOT_ALLOWED");
        public readonly ErrorCode DRAFT_NOT_ALLOWED = Code("DRAFT_NOT_ALLOWED");
        public readonly ErrorCode APPROVE_NOT_ALLOWED = Code("APPROVE_NOT_ALLOWED");
        public readonly ErrorCode SELF_APPROVAL_NOT_ALLOWED = Code("SELF_APPROVAL_NOT_ALLOWED");
        public readonly ErrorCode REJECTION_REASON_REQUIRED = Code("REJECTION_REASON_REQUIRED");
        public readonly ErrorCode DELETE_FAILED = Code("DELETE_FAILED");
        public readonly ErrorCode CAMPAIGN_DRAFT_NOT_ALLOWED = Code("CAMPAIGN_DRAFT_NOT_ALLOWED");
        public readonly ErrorCode CAMPAIGN_APPROVE_NOT_ALLOWED = Code("CAMPAIGN_APPROVE_NOT_ALLOWED");
        public readonly ErrorCode CAMPAIGN_NOT_EDITABLE = Code("CAMPAIGN_NOT_EDITABLE");
        public readonly ErrorCode CAMPAIGN_NOT_VALID = Code("CAMPAIGN_NOT_VALID");
        public readonly ErrorCode CAMPAIGN_CONTENT_CHANGED = Code("CAMPAIGN_CONTENT_CHANGED");
        public readonly ErrorCode BUDGET_OVER_CAP = Code("BUDGET_OVER_CAP");
        public readonly ErrorCode ACCOUNT_NOT_SYNCED = Code("ACCOUNT_NOT_SYNCED");
        public readonly ErrorCode CAMPAIGN_NOT_ON_META = Code("CAMPAIGN_NOT_ON_META");
    }

    public static class AdsManagerAppErrorCodeExtension
    {
        /// <summary>
        /// The ec receiver is unused; because each call builds a new object, no ErrorCode instance
        /// is shared between two accesses.
        /// </summary>
        public static AdsManagerAppErrorCodes AdsManagerApp(this ErrorCodes ec) => new();
    }
}
