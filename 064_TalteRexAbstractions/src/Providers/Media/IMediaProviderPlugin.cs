/*
 * Declares a media storage backend whose upload, download, delete and URL lookups identify media
 * through a string-keyed object dictionary; only DeleteFile returns a bare bool instead of an
 * APIResult.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.Media;

public interface IMediaProviderPlugin
{
    Task<APIResult> UploadFile(MediaUploadRequest request, Dictionary<string, object> mediaData);
    Task<APIResult> Download(Dictionary<string, object> mediaData);
    Task<bool> DeleteFile(Dictionary<string, object> mediaData);
    Task<APIResult> GetMediaStorageInfo();
    Task<APIResult> GetMediaUrlById(Dictionary<string, object> mediaData);
}
