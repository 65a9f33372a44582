/*
 * Declares bucket and object operations (existence check, creation, listing, upload, download,
 * deletion and presigned URLs), each taking one untyped object and returning an awaitable
 * APIResult.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.Object.Storage;

public interface IObjectStorageProvider
{
    Task<APIResult> BucketExists(object obj);
    Task<APIResult> ListBuckets(object obj);
    Task<APIResult> CreateBucket(object obj);
    Task<APIResult> DeleteBucket(object obj);
    Task<APIResult> UploadObject(object obj);
    Task<APIResult> UploadObjects(object obj);
    Task<APIResult> DownloadObject(object obj);
    Task<APIResult> DeleteObject(object obj);
    Task<APIResult> DeleteObjects(object obj);
    Task<APIResult> ListObjects(object obj);
    Task<APIResult> GetPresignedUrl(object obj);
}
