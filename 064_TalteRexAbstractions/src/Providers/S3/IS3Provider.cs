/*
 * Declares bucket listing, file download, uploads by request, stream or path, folder upload, and
 * deletion by request or by bare key, each returning an awaitable APIResult.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.S3;

public interface IS3Provider
{
    Task<APIResult> GetListBuckets(S3Request request);
    Task<APIResult> DownloadFile(S3DownloadRequest request);
    Task<APIResult> UploadFile(S3UploadRequest request);
    Task<APIResult> UploadFileUsingStream(S3UploadRequest request);
    Task<APIResult> UploadFileUsingPath(S3UploadRequest request);
    Task<APIResult> DeleteFile(S3DeleteRequest request);
    Task<APIResult> DeleteByKey(string key);
    Task<APIResult> UploadFolder(S3UploadFolderRequest request);
    
}
