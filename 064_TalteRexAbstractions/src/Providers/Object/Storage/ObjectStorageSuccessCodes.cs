/*
 * Defines the object storage provider's success codes. Each one is a SuccessCode built with four
 * null constructor arguments and then set by an initializer. Code repeats the field name, Message
 * holds a key prefixed for object storage, AdditionalSuccessInformation stays null, and Type is
 * always "ObjectStorage". The ObjectStorage() extension on SuccessCodes returns a new
 * ObjectStorageSuccessCodes on each call, so callers never share the code objects.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class ObjectStorageSuccessCodes
    {
        /// <summary>
        /// The bucket codes are BUCKETS_EXISTS, BUCKET_CREATED and BUCKETS_DELETED. Their Code
        /// strings keep the plural "BUCKETS" exactly as written, so any matching on Code must use
        /// these exact values.
        /// </summary>
        public readonly SuccessCode BUCKETS_EXISTS = new(null, null, null, null)
        {
            Code = "BUCKETS_EXISTS",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_BUCKETS_EXISTS",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };

        /// <summary>
        /// LIST_LOADED_SUCCESSFULLY and OBJECTS_LISTED, further down, are distinct codes for list
        /// results.
        /// </summary>
        public readonly SuccessCode LIST_LOADED_SUCCESSFULLY = new(null, null, null, null)
        {
            Code = "LIST_LOADED_SUCCESSFULLY",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_LIST_LOADED_SUCCESSFULLY",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };

        public readonly SuccessCode BUCKET_CREATED = new(null, null, null, null)
        {
            Code = "BUCKET_CREATED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_BUCKET_CREATED",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };

        public readonly SuccessCode OBJECT_DOWNLOADED = new(null, null, null, null)
        {
            Code = "OBJECT_DOWNLOADED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_OBJECT_DOWNLOADED",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };

        public readonly SuccessCode BUCKETS_DELETED = new(null, null, null, null)
        {
            Code = "BUCKETS_DELETED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_BUCKETS_DELETED",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };

        /// <summary>
        /// OBJECT_UPLOADED and OBJECTS_UPLOADED, like OBJECT_DELETED and OBJECTS_DELETED, separate
        /// the single-object form from the bulk form.
        /// </summary>
        public readonly SuccessCode OBJECT_UPLOADED = new(null, null, null, null)
        {
            Code = "OBJECT_UPLOADED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_OBJECT_UPLOADED",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };

        public readonly SuccessCode OBJECT_URL_GENERATED = new(null, null, null, null)
        {
            Code = "OBJECT_URL_GENERATED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_OBJECT_URL_GENERATED",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };

        public readonly SuccessCode OBJECTS_LISTED = new(null, null, null, null)
        {
            Code = "OBJECTS_LISTED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_OBJECTS_LISTED",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };

        public readonly SuccessCode OBJECTS_UPLOADED = new(null, null, null, null)
        {
            Code = "OBJECTS_UPLOADED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_OBJECTS_UPLOADED",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };

        public readonly SuccessCode OBJECTS_DELETED = new(null, null, null, null)
        {
            Code = "OBJECTS_DELETED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_OBJECTS_DELETED",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };

        public readonly SuccessCode OBJECT_DELETED = new(null, null, null, null)
        {
            Code = "OBJECT_DELETED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_OBJECT_DELETED",
            AdditionalSuccessInformation = null,
            Type = "ObjectStorage"
        };
    }

    public static class ObjectStorageSuccessCodeExtension
    {
        /// <summary>
        /// The SuccessCodes argument is never read; it only anchors the extension call.
        /// </summary>
        public static ObjectStorageSuccessCodes ObjectStorage(this SuccessCodes sc)
        {
            return new ObjectStorageSuccessCodes();
        }
    }
}
