/*
 * Declares the S3 backend using the same request types as IS3Provider, with bucket listing named
 * ListBuckets instead of GetListBuckets.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.S3;

public interface IS3ProviderPlugin
{
    Task<APIResult> UploadFile(S3UploadRequest request);
    Task<APIResult> UploadFileUsingPath(S3UploadRequest request);
    Task<APIResult> UploadFileUsingStream(S3UploadRequest request);
    /// <summary>
    /// Returns the raw file bytes instead of wrapping them in an APIResult.
    /// </summary>
    Task<byte[]> DownloadFile(S3DownloadRequest request);
    Task<APIResult> ListBuckets(S3Request request);
    Task<APIResult> UploadFolder(S3UploadFolderRequest request);
    Task<APIResult> DeleteFile(S3DeleteRequest request);
    Task<APIResult> DeleteByKey(string key);
}
