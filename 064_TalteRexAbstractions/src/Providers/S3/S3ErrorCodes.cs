/*
 * Collects the error codes for the S3 file storage provider, where Code and Message hold the same
 * string. Type sorts them into Validation for missing inputs, Service for the AWS delete errors,
 * and S3 for failed uploads, listings and deletes. The S3 extension on ErrorCodes ignores its
 * receiver and builds a new S3ErrorCodes, so every call creates a fresh set of readonly ErrorCode
 * values.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.S3;
public class S3ErrorCodes {
    /// <summary>
    /// Each CANNOT_BE_NULL_OR_EMPTY code in this class names one input that must be present, and
    /// the credential ones match the AccessKeyId and SecretAccessKey fields of S3Request.
    /// </summary>
    public readonly ErrorCode KEY_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode {
        Code = "KEY_CANNOT_BE_NULL_OR_EMPTY",
        Message = "KEY_CANNOT_BE_NULL_OR_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode FOLDER_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode {
        Code = "FOLDER_CANNOT_BE_NULL_OR_EMPTY",
        Message = "FOLDER_CANNOT_BE_NULL_OR_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode FOLDER_DOES_NOT_EXIST = new ErrorCode {
        Code = "FOLDER_DOES_NOT_EXIST",
        Message = "FOLDER_DOES_NOT_EXIST",
        Type = "Validation"
    };

    /// <summary>
    /// This code and AWS_S3_DELETE_FILE_ERROR_1 are two separate codes of type Service, distinct
    /// from the S3-typed FILE_COULD_NOT_BE_DELETED, so the three delete failures can be told apart
    /// by Code.
    /// </summary>
    public readonly ErrorCode AWS_S3_DELETE_FILE_ERROR = new ErrorCode {
        Code = "AWS_S3_DELETE_FILE_ERROR",
        Message = "AWS_S3_DELETE_FILE_ERROR",
        Type = "Service"
    };

    public readonly ErrorCode AWS_S3_DELETE_FILE_ERROR_1 = new ErrorCode {
        Code = "AWS_S3_DELETE_FILE_ERROR_1",
        Message = "AWS_S3_DELETE_FILE_ERROR_1",
        Type = "Service"
    };

    public readonly ErrorCode ACCESS_KEY_ID_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode {
        Code = "ACCESS_KEY_ID_CANNOT_BE_NULL_OR_EMPTY",
        Message = "ACCESS_KEY_ID_CANNOT_BE_NULL_OR_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode SECRET_ACCESS_KEY_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode {
        Code = "SECRET_ACCESS_KEY_CANNOT_BE_NULL_OR_EMPTY",
        Message = "SECRET_ACCESS_KEY_CANNOT_BE_NULL_OR_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode REQUEST_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode {
        Code = "REQUEST_CANNOT_BE_NULL_OR_EMPTY",
        Message = "REQUEST_CANNOT_BE_NULL_OR_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode BUCKET_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode {
        Code = "BUCKET_CANNOT_BE_NULL_OR_EMPTY",
        Message = "BUCKET_CANNOT_BE_NULL_OR_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode REGION_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode {
        Code = "REGION_CANNOT_BE_NULL_OR_EMPTY",
        Message = "REGION_CANNOT_BE_NULL_OR_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode FILE_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode {
        Code = "FILE_CANNOT_BE_NULL_OR_EMPTY",
        Message = "FILE_CANNOT_BE_NULL_OR_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode PATH_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode {
        Code = "PATH_CANNOT_BE_NULL_OR_EMPTY",
        Message = "PATH_CANNOT_BE_NULL_OR_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode STREAM_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode {
        Code = "STREAM_CANNOT_BE_NULL_OR_EMPTY",
        Message = "STREAM_CANNOT_BE_NULL_OR_EMPTY",
        Type = "Validation"
    };

    /// <summary>
    /// This code and the two after it use the type S3 rather than Validation or Service.
    /// </summary>
    public readonly ErrorCode FILE_COULD_NOT_BE_UPLOADED = new ErrorCode {
        Code = "FILE_COULD_NOT_BE_UPLOADED",
        Message = "FILE_COULD_NOT_BE_UPLOADED",
        Type = "S3"
    };

    public readonly ErrorCode CANNOT_LOAD_LIST = new ErrorCode {
        Code = "CANNOT_LOAD_LIST",
        Message = "CANNOT_LOAD_LIST",
        Type = "S3"
    };

    public readonly ErrorCode FILE_COULD_NOT_BE_DELETED = new ErrorCode {
        Code = "FILE_COULD_NOT_BE_DELETED",
        Message = "FILE_COULD_NOT_BE_DELETED",
        Type = "S3"
    };
}

/// <summary>
/// Returns a new instance on each call, so compare codes from different calls by their Code string
/// rather than by reference.
/// </summary>
public static class S3ErrorCodeExtension {
    public static S3ErrorCodes S3(this ErrorCodes ec){
        return new S3ErrorCodes();
    }
}
