/*
 * Defines the media error codes as ErrorCode values and exposes them through a Media() extension
 * on ErrorCodes. Each call to Media() builds a new MediaErrorCodes and, with it, a new set of
 * ErrorCode objects.
 */
using System;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Core;

public class MediaErrorCodes
{
    /// <summary>
    /// Every entry repeats its own name as both Code and Message, leaves AdditionalErrorInformation
    /// null and sets Type to "Media".
    /// </summary>
    public readonly ErrorCode MEDIA_ID_NOT_VALID = new()
    {
        Code = "MEDIA_ID_NOT_VALID",
        Message = "MEDIA_ID_NOT_VALID",
        AdditionalErrorInformation = null,
        Type = "Media"
    };

    public readonly ErrorCode MEDIA_NOT_FOUND = new()
    {
        Code = "MEDIA_NOT_FOUND",
        Message = "MEDIA_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "Media"
    };

    public readonly ErrorCode NO_FILE_PROVIDED = new()
    {
        Code = "NO_FILE_PROVIDED",
        Message = "NO_FILE_PROVIDED",
        AdditionalErrorInformation = null,
        Type = "Media"
    };

    public readonly ErrorCode S3_MEDIA_SOURCE_NOT_IMPLEMENTED = new()
    {
        Code = "S3_MEDIA_SOURCE_NOT_IMPLEMENTED",
        Message = "S3_MEDIA_SOURCE_NOT_IMPLEMENTED",
        AdditionalErrorInformation = null,
        Type = "Media"
    };

    public readonly ErrorCode MEDIA_CANNOT_BE_DELETED = new()
    {
        Code = "MEDIA_CANNOT_BE_DELETED",
        Message = "MEDIA_CANNOT_BE_DELETED",
        AdditionalErrorInformation = null,
        Type = "Media"
    };

    public readonly ErrorCode NO_PLUGIN_FOUND = new()
    {
        Code = "NO_PLUGIN_FOUND",
        Message = "NO_PLUGIN_FOUND",
        AdditionalErrorInformation = null,
        Type = "Media"
    };
}

public static class MediaErrorCodesExtension
{
    /// <summary>
    /// The ErrorCodes argument is never read; it exists only so callers can write ec.Media().
    /// </summary>
    public static MediaErrorCodes Media(this ErrorCodes ec)
    {
        return new MediaErrorCodes();
    }
}
