/*
 * Maps media operations to string action keys, reached through a Media() extension on
 * ProviderActions; every key carries the OBROVIK_PROVIDER_MEDIA_ prefix.
 */
namespace TalteRex.Abstractions.Core;

public class MediaProviderActions
{
    /// <summary>
    /// These are plain mutable fields, but Media() returns a fresh instance on every call, so an
    /// assignment never carries over to the next caller.
    /// </summary>
    public string GetMedia = "OBROVIK_PROVIDER_MEDIA_GET_MEDIA";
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

public static class MediaProviderActionsExtension
{
    public static MediaProviderActions Media(this ProviderActions ev)
    {
        return new MediaProviderActions();
    }
}
