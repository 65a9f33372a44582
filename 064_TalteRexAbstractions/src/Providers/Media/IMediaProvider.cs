/*
 * Declares media listing, lookups, download URLs and downloads, storage info, deletion and upload;
 * UploadMedia takes one IFormFile plus a list of them alongside the untyped request.
 */
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Abstractions.Providers.Media;

public interface IMediaProvider
{
    Task<APIResult> GetMedia(object obj);
    Task<APIResult> GetCurrentUserMedia();
    Task<APIResult> GetMediaByType(object obj);
    Task<APIResult> GetMediaById(object obj);
    Task<APIResult> GetLookups();
    /// <summary>
    /// GetDownloadUrl is synchronous, unlike the other members.
    /// </summary>
    APIResult GetDownloadUrl(object obj);
    Task<APIResult> Download(object obj);
    Task<APIResult> UploadMedia(object obj, IFormFile formFile, List<IFormFile> formFiles);
    Task<APIResult> DeleteMedia(object obj);
    Task<APIResult> GetMediaStorageInfo();
    Task<APIResult> GetMediaUrlById(object obj);
}
