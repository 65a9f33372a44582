/*
 * Defines the object storage provider's error codes. Each one is an ErrorCode built with four null
 * constructor arguments and filled by an object initializer. Code repeats the field name, Message
 * holds a key prefixed for object storage, AdditionalErrorInformation stays null, and every Type
 * is "ObjectStorage". Callers reach the set through the ObjectStorage() extension on ErrorCodes,
 * which builds a new ObjectStorageErrorCodes per call, so no ErrorCode object is shared between
 * calls.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Object.Storage
{
    public class ObjectStorageErrorCodes
    {
        /// <summary>
        /// Codes for missing or invalid request input come first.
        /// </summary>
        public readonly ErrorCode PLEASE_PROVIDE_BUCKET = new(null, null, null, null)
        {
            Code = "PLEASE_PROVIDE_BUCKET",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_PLEASE_PROVIDE_BUCKET",
            AdditionalErrorInformation = null,
            Type = "ObjectStorage"
        };

        public readonly ErrorCode DATA_NOT_VALID = new(null, null, null, null)
        {
            Code = "DATA_NOT_VALID",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_DATA_NOT_VALID",
            AdditionalErrorInformation = null,
            Type = "ObjectStorage"
        };

        /// <summary>
        /// BUCKET_NOT_EXISTS and BUCKET_NOT_FOUND, further down, are separate codes with different
        /// Code and Message values, even though their names read alike.
        /// </summary>
        public readonly ErrorCode BUCKET_NOT_EXISTS = new(null, null, null, null)
        {
            Code = "BUCKET_NOT_EXISTS",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_BUCKET_NOT_EXISTS",
            AdditionalErrorInformation = null,
            Type = "ObjectStorage"
        };

        /// <summary>
        /// Codes for failed operations, such as listing, uploading and bucket creation, follow.
        /// </summary>
        public readonly ErrorCode CANNOT_LOAD_LIST = new(null, null, null, null)
        {
            Code = "CANNOT_LOAD_LIST",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_CANNOT_LOAD_LIST",
            AdditionalErrorInformation = null,
            Type = "ObjectStorage"
        };

        public readonly ErrorCode BUCKET_ALREADY_EXISTS = new(null, null, null, null)
        {
            Code = "BUCKET_ALREADY_EXISTS",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_BUCKET_ALREADY_EXISTS",
            AdditionalErrorInformation = null,
            Type = "ObjectStorage"
        };

        public readonly ErrorCode OBJECT_NOT_FOUND = new(null, null, null, null)
        {
            Code = "OBJECT_NOT_FOUND",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_OBJECT_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "ObjectStorage"
        };

        public readonly ErrorCode OBJECT_COULD_NOT_BE_UPLOADED = new(null, null, null, null)
        {
            Code = "OBJECT_COULD_NOT_BE_UPLOADED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_OBJECT_COULD_NOT_BE_UPLOADED",
            AdditionalErrorInformation = null,
            Type = "ObjectStorage"
        };

        public readonly ErrorCode BUCKET_CREATION_FAILED = new(null, null, null, null)
        {
            Code = "BUCKET_CREATION_FAILED",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_BUCKET_CREATION_FAILED",
            AdditionalErrorInformation = null,
            Type = "ObjectStorage"
        };

        /// <summary>
        /// NO_OBJECTS_FOUND is separate from OBJECT_NOT_FOUND: one covers an empty result set, the
        /// other a single missing key.
        /// </summary>
        public readonly ErrorCode NO_OBJECTS_FOUND = new(null, null, null, null)
        {
            Code = "NO_OBJECTS_FOUND",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_NO_OBJECTS_FOUND",
            AdditionalErrorInformation = null,
            Type = "ObjectStorage"
        };

        public readonly ErrorCode BUCKET_NOT_FOUND = new(null, null, null, null)
        {
            Code = "BUCKET_NOT_FOUND",
            Message = "OBROVIK_PROVIDER_OBJECT_STORAGE_BUCKET_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "ObjectStorage"
        };
    }

    public static class ObjectStorageErrorCodesExtension
    {
        /// <summary>
        /// The ErrorCodes argument is never read; it only lets the call be written as
        /// errorCodes.ObjectStorage().
        /// </summary>
        public static ObjectStorageErrorCodes ObjectStorage(this ErrorCodes ec)
        {
            return new ObjectStorageErrorCodes();
        }
    }
}
