/*
 * Names the object storage provider's actions as string keys, covering bucket checks, creation and
 * deletion, single and bulk object upload, download and delete, listing, and presigned URLs.
 * Callers get them through the ObjectStorage() extension on ProviderActions, which returns a new
 * instance on each call. The fields are mutable instance fields, so any change stays within that
 * one instance.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class ObjectStorageProviderActions
    {
        public string BucketExists = "OBROVIK_PROVIDER_OBJECT_STORAGE_BUCKET_EXISTS";
        public string CreateBucket = "OBROVIK_PROVIDER_OBJECT_STORAGE_CREATE_BUCKET";
        public string DeleteBucket = "OBROVIK_PROVIDER_OBJECT_STORAGE_DELETE_BUCKET";
        public string UploadObject = "OBROVIK_PROVIDER_OBJECT_STORAGE_UPLOAD_OBJECT";
        public string UploadObjects = "OBROVIK_PROVIDER_OBJECT_STORAGE_UPLOAD_OBJECTS";
        public string DownloadObject = "OBROVIK_PROVIDER_OBJECT_STORAGE_DOWNLOAD_OBJECT";
        public string DeleteObject = "OBROVIK_PROVIDER_OBJECT_STORAGE_DELETE_OBJECT";
        public string DeleteObjects = "OBROVIK_PROVIDER_OBJECT_STORAGE_DELETE_OBJECTS";
        public string ListObjects = "OBROVIK_PROVIDER_OBJECT_STORAGE_LIST_OBJECTS";
        public string ListBuckets = "OBROVIK_PROVIDER_OBJECT_STORAGE_LIST_BUCKETS";
        public string GetPresignedUrl = "OBROVIK_PROVIDER_OBJECT_STORAGE_GET_PRESIGNED_URL";
    }

    public static class ObjectStorageProviderActionsExtension
    {
        /// <summary>
        /// The ProviderActions argument is never read; every call returns fresh action keys.
        /// </summary>
        public static ObjectStorageProviderActions ObjectStorage(this ProviderActions ev)
        {
            return new ObjectStorageProviderActions();
        }
    }
}
