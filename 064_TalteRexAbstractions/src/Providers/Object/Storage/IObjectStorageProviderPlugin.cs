/*
 * Typed bucket and object storage contract in which buckets and object keys are plain strings and
 * every operation returns an awaitable APIResult.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Object.Storage;

public interface IObjectStorageProviderPlugin
{
    Task<APIResult> BucketExists(string bucket);
    Task<APIResult> CreateBucket(string bucket);
    Task<APIResult> ListBuckets();
    Task<APIResult> DeleteBucket(string bucket);
    /// <summary>
    /// Content can come from an open stream or from a file path. Both are optional, as is the
    /// content type.
    /// </summary>
    Task<APIResult> UploadObject(string bucket, string objectKey, Stream? stream = null, string? path = null, string? contentType = null);
    Task<APIResult> UploadObjects(string bucket, string objectKey, string path, string? contentType = null);
    Task<APIResult> DownloadObject(string bucket, string objectKey);
    Task<APIResult> DeleteObject(string bucket, string objectKey);
    /// <summary>
    /// Removes objects by key prefix rather than by a single key.
    /// </summary>
    Task<APIResult> DeleteObjects(string bucket, string prefix);
    Task<APIResult> ListObjects(string bucket, string? prefix = null);
    Task<APIResult> GetPresignedUrl(string bucket, string objectKey, TimeSpan expiry);
}
