/*
 * Defines the string names of the actions the website studio answers, plus its error and success
 * codes, each holding one string as both Code and Message with the Type WebsiteStudio. Action
 * names are read from an instance of WebsiteStudioAppActions. The codes are reached through the
 * WebsiteStudioApp extension methods on the platform's ErrorCodes and SuccessCodes objects, which
 * return a new set on every call and share no state. Error names carry the OBROVIK_APP_WEBSITE_STUDIO_
 * prefix while success names do not, so only their Type ties success codes to this module.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Website.Studio.Extensions;

/// <summary>
/// Each field holds the action name as OBROVIK_APP_WEBSITE_STUDIO_ followed by the field name in upper
/// snake case, so InsertRecord maps to OBROVIK_APP_WEBSITE_STUDIO_INSERT_RECORD. These are instance
/// fields, so a caller must create an object to read them. Nothing links these strings to
/// IWebsiteStudioApp at compile time, so renaming a method there leaves the string here unchanged,
/// and the reverse.
/// </summary>
public class WebsiteStudioAppActions
{
    public string GetData = "OBROVIK_APP_WEBSITE_STUDIO_GET_DATA";
    public string GetCollectionsList = "OBROVIK_APP_WEBSITE_STUDIO_GET_COLLECTIONS_LIST";
    public string GetForeignCollections = "OBROVIK_APP_WEBSITE_STUDIO_GET_FOREIGN_COLLECTIONS";
    public string GetCollectionAttributes = "OBROVIK_APP_WEBSITE_STUDIO_GET_COLLECTION_ATTRIBUTES";
    public string GetRecords = "OBROVIK_APP_WEBSITE_STUDIO_GET_RECORDS";
    public string GetRecordsByConditions = "OBROVIK_APP_WEBSITE_STUDIO_GET_RECORDS_BY_CONDITIONS";
    public string GetRecordById = "OBROVIK_APP_WEBSITE_STUDIO_GET_RECORD_BY_ID";
    public string GetPageBySlug = "OBROVIK_APP_WEBSITE_STUDIO_GET_PAGE_BY_SLUG";
    public string GetCountByConditions = "OBROVIK_APP_WEBSITE_STUDIO_GET_COUNT_BY_CONDITIONS";
    public string InsertRecord = "OBROVIK_APP_WEBSITE_STUDIO_INSERT_RECORD";
    public string UpdateRecord = "OBROVIK_APP_WEBSITE_STUDIO_UPDATE_RECORD";
    public string UpdateRecordsByConditions = "OBROVIK_APP_WEBSITE_STUDIO_UPDATE_RECORDS_BY_CONDITIONS";
    public string DeleteRecord = "OBROVIK_APP_WEBSITE_STUDIO_DELETE_RECORD";
    public string DeleteRecordsByConditions = "OBROVIK_APP_WEBSITE_STUDIO_DELETE_RECORDS_BY_CONDITIONS";
    public string GetSitePage = "OBROVIK_APP_WEBSITE_STUDIO_GET_SITE_PAGE";
    public string RenderSitePage = "OBROVIK_APP_WEBSITE_STUDIO_RENDER_SITE_PAGE";
    public string GetSiteTheme = "OBROVIK_APP_WEBSITE_STUDIO_GET_SITE_THEME";
    public string ApplyTheme = "OBROVIK_APP_WEBSITE_STUDIO_APPLY_THEME";
    public string SaveThemeValues = "OBROVIK_APP_WEBSITE_STUDIO_SAVE_THEME_VALUES";
    public string GetBranding = "OBROVIK_APP_WEBSITE_STUDIO_GET_BRANDING";
    public string SaveBranding = "OBROVIK_APP_WEBSITE_STUDIO_SAVE_BRANDING";
    public string GetSignupSetup = "OBROVIK_APP_WEBSITE_STUDIO_GET_SIGNUP_SETUP";
    public string PublishTheme = "OBROVIK_APP_WEBSITE_STUDIO_PUBLISH_THEME";
    public string UnpublishTheme = "OBROVIK_APP_WEBSITE_STUDIO_UNPUBLISH_THEME";
    public string RenameTheme = "OBROVIK_APP_WEBSITE_STUDIO_RENAME_THEME";
    public string DuplicateTheme = "OBROVIK_APP_WEBSITE_STUDIO_DUPLICATE_THEME";
    public string DeleteTheme = "OBROVIK_APP_WEBSITE_STUDIO_DELETE_THEME";
    public string GetThemeForPreview = "OBROVIK_APP_WEBSITE_STUDIO_GET_THEME_FOR_PREVIEW";
    public string SaveThemeContent = "OBROVIK_APP_WEBSITE_STUDIO_SAVE_THEME_CONTENT";
    public string AskAi = "OBROVIK_APP_WEBSITE_STUDIO_ASK_AI";
    public string GetTracking = "OBROVIK_APP_WEBSITE_STUDIO_GET_TRACKING";
    public string SaveTracking = "OBROVIK_APP_WEBSITE_STUDIO_SAVE_TRACKING";
    public string GetPageVersions = "OBROVIK_APP_WEBSITE_STUDIO_GET_PAGE_VERSIONS";
    public string GetPageVersion = "OBROVIK_APP_WEBSITE_STUDIO_GET_PAGE_VERSION";
    public string RestorePageVersion = "OBROVIK_APP_WEBSITE_STUDIO_RESTORE_PAGE_VERSION";
    public string DiscardPageChanges = "OBROVIK_APP_WEBSITE_STUDIO_DISCARD_PAGE_CHANGES";
    public string RenderPagePreview = "OBROVIK_APP_WEBSITE_STUDIO_RENDER_PAGE_PREVIEW";
}

/// <summary>
/// Every field repeats one string as both Code and Message and sets Type to WebsiteStudio, so a new
/// code must copy that pattern with its name in both places or its Message will differ from its
/// Code. The fields are readonly, but each instance builds its own ErrorCode objects.
/// </summary>
public class WebsiteStudioAppErrorCodes
{
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_NO_RECORDS_FOUND = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_NO_RECORDS_FOUND", Message = "OBROVIK_APP_WEBSITE_STUDIO_NO_RECORDS_FOUND", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED", Message = "OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_SLUG_IS_REQUIRED = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_SLUG_IS_REQUIRED", Message = "OBROVIK_APP_WEBSITE_STUDIO_SLUG_IS_REQUIRED", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND", Message = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED", Message = "OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_AI_REQUEST_IS_REQUIRED = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_AI_REQUEST_IS_REQUIRED", Message = "OBROVIK_APP_WEBSITE_STUDIO_AI_REQUEST_IS_REQUIRED", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_AI_UNAVAILABLE = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_AI_UNAVAILABLE", Message = "OBROVIK_APP_WEBSITE_STUDIO_AI_UNAVAILABLE", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_AI_UNREADABLE = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_AI_UNREADABLE", Message = "OBROVIK_APP_WEBSITE_STUDIO_AI_UNREADABLE", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND", Message = "OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_LIVE = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_LIVE", Message = "OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_LIVE", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_TAG_IS_INVALID = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_TAG_IS_INVALID", Message = "OBROVIK_APP_WEBSITE_STUDIO_TAG_IS_INVALID", Type = "WebsiteStudio" };
    public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_TAG_NOT_ALLOWED_CHILD_DIRECTED = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_TAG_NOT_ALLOWED_CHILD_DIRECTED", Message = "OBROVIK_APP_WEBSITE_STUDIO_TAG_NOT_ALLOWED_CHILD_DIRECTED", Type = "WebsiteStudio" };
}

public static class WebsiteStudioAppErrorCodeExtension
{
    /// <summary>
    /// The ErrorCodes argument only attaches this method to the platform's error-code object and is
    /// never read. Every call constructs a new WebsiteStudioAppErrorCodes holding all twelve
    /// ErrorCode objects, so codes from separate calls are different instances, and matching by the
    /// Code string does not depend on which call made them.
    /// </summary>
    public static WebsiteStudioAppErrorCodes WebsiteStudioApp(this ErrorCodes ec)
    {
        return new WebsiteStudioAppErrorCodes();
    }
}

/// <summary>
/// Success codes use bare names such as DATA_LOADED without the module prefix, so another module
/// could produce the same Code string, and the Type value WebsiteStudio is what marks these as this
/// module's.
/// </summary>
public class WebsiteStudioAppSuccessCodes
{
    public readonly SuccessCode DATA_LOADED = new SuccessCode { Code = "DATA_LOADED", Message = "DATA_LOADED", Type = "WebsiteStudio" };
    public readonly SuccessCode THEME_APPLIED = new SuccessCode { Code = "THEME_APPLIED", Message = "THEME_APPLIED", Type = "WebsiteStudio" };
    public readonly SuccessCode THEME_PUBLISHED = new SuccessCode { Code = "THEME_PUBLISHED", Message = "THEME_PUBLISHED", Type = "WebsiteStudio" };
    public readonly SuccessCode THEME_UNPUBLISHED = new SuccessCode { Code = "THEME_UNPUBLISHED", Message = "THEME_UNPUBLISHED", Type = "WebsiteStudio" };
    public readonly SuccessCode THEME_SAVED = new SuccessCode { Code = "THEME_SAVED", Message = "THEME_SAVED", Type = "WebsiteStudio" };
    public readonly SuccessCode AI_ANSWERED = new SuccessCode { Code = "AI_ANSWERED", Message = "AI_ANSWERED", Type = "WebsiteStudio" };
    public readonly SuccessCode THEME_REMOVED = new SuccessCode { Code = "THEME_REMOVED", Message = "THEME_REMOVED", Type = "WebsiteStudio" };
}

public static class WebsiteStudioAppSuccessCodeExtension
{
    /// <summary>
    /// As with the error codes, the argument is not read, and each call allocates a fresh set of
    /// the seven success codes.
    /// </summary>
    public static WebsiteStudioAppSuccessCodes WebsiteStudioApp(this SuccessCodes sc)
    {
        return new WebsiteStudioAppSuccessCodes();
    }
}
