/*
 * Contract for a storage plugin: each file operation receives the media record as a string-keyed
 * dictionary; DeleteFile reports only a bool, the rest an APIResult, and storage info takes no
 * input.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Media;

public interface IMediaProviderPlugin
{
    Task<APIResult> UploadFile(
        MediaUploadRequest request,
        Dictionary<string, object> mediaData
        );
    Task<APIResult> Download(
        Dictionary<string, object> mediaData
        );
    Task<bool> DeleteFile(
        Dictionary<string, object> mediaData
        );
    Task<APIResult> GetMediaStorageInfo();
    Task<APIResult> GetMediaUrlById(
        Dictionary<string, object> mediaData
        );
}
