/*
 * Contract for a media service: most operations take an untyped object whose shape the signature
 * leaves open and return an APIResult, GetDownloadUrl alone synchronously, while UploadMedia also
 * receives a single form file and a file list.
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
    APIResult GetDownloadUrl(object obj);
    Task<APIResult> Download(object obj);
    Task<APIResult> UploadMedia(
        object obj,
        IFormFile formFile,
        List<IFormFile> formFiles
    );
    Task<APIResult> DeleteMedia(object obj);
    Task<APIResult> GetMediaStorageInfo();
    Task<APIResult> GetMediaUrlById(object obj);
}
