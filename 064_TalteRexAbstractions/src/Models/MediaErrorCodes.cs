/*
 * Adds Media() to the ErrorCodes chain, returning a new MediaErrorCodes with the ErrorCode entries
 * of type "Media". Each entry uses its own name as both Code and Message.
 */
namespace TalteRex.Abstractions.Core;

public static class MediaErrorCodesExtension
{
    /// <summary>
    /// Builds a new instance on each call, so its ErrorCode objects are not shared between callers.
    /// </summary>
    public static MediaErrorCodes Media(this ErrorCodes ec)
    {
        return new MediaErrorCodes();
    }
}


public class MediaErrorCodes
{
    public readonly ErrorCode MEDIA_ID_NOT_VALID = new() { Code = "MEDIA_ID_NOT_VALID", Message = "MEDIA_ID_NOT_VALID", Type = "Media" };
    public readonly ErrorCode MEDIA_NOT_FOUND = new() { Code = "MEDIA_NOT_FOUND", Message = "MEDIA_NOT_FOUND", Type = "Media" };
    public readonly ErrorCode NO_FILE_PROVIDED = new() { Code = "NO_FILE_PROVIDED", Message = "NO_FILE_PROVIDED", Type = "Media" };
    public readonly ErrorCode S3_MEDIA_SOURCE_NOT_IMPLEMENTED = new() { Code = "S3_MEDIA_SOURCE_NOT_IMPLEMENTED", Message = "S3_MEDIA_SOURCE_NOT_IMPLEMENTED", Type = "Media" };
    public readonly ErrorCode MEDIA_CANNOT_BE_DELETED = new() { Code = "MEDIA_CANNOT_BE_DELETED", Message = "MEDIA_CANNOT_BE_DELETED", Type = "Media" };
    public readonly ErrorCode NO_PLUGIN_FOUND = new() { Code = "NO_PLUGIN_FOUND", Message = "NO_PLUGIN_FOUND", Type = "Media" };
}
