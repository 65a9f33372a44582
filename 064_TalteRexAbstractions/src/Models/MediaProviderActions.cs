/*
 * Adds Media() to the ProviderActions chain, returning a new MediaProviderActions whose string
 * fields hold the action names for media operations.
 */
namespace TalteRex.Abstractions.Core;

public static class MediaProviderActionsExtension
{
    public static MediaProviderActions Media(this ProviderActions ev)
    {
        return new MediaProviderActions();
    }
}


public class MediaProviderActions
{
    // Media Actions
    public string GetMedia = "OBROVIK_PROVIDER_MEDIA_GET_MEDIA";
    /// <summary>
    /// These are public mutable fields, not constants. Because Media() builds a new instance on
    /// each call, a change stays on that one instance.
    /// </summary>
    public string GetCurrentUserMedia = "OBROVIK_PROVIDER_MEDIA_GET_CURRENT_USER_MEDIA";
    public string GetLookups = "OBROVIK_PROVIDER_MEDIA_GET_LOOKUPS";
    public string GetMediaByType = "OBROVIK_PROVIDER_MEDIA_GET_MEDIA_BY_TYPE";
    public string GetDownloadUrl = "OBROVIK_PROVIDER_MEDIA_GET_DOWNLOAD_URL";
    public string UploadMedia = "OBROVIK_PROVIDER_MEDIA_UPLOAD_MEDIA";
    public string Download = "OBROVIK_PROVIDER_MEDIA_DOWNLOAD";
    public string DeleteMedia = "OBROVIK_PROVIDER_MEDIA_DELETE_MEDIA";
    public string GetMediaStorageInfo = "OBROVIK_PROVIDER_MEDIA_GET_MEDIA_STORAGE_INFO";
    public string GetMediaUrlById = "OBROVIK_PROVIDER_MEDIA_GET_MEDIA_URL_BY_ID";
}
