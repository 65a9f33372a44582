/*
 * Defines two media-file error codes and exposes them as an extension on ErrorCodes, so callers
 * write ec.MediaFiles().REPLACEMENT_TYPE_MISMATCH. Each ErrorCode's Code repeats its field name
 * and its Type is "Media".
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Media.Extensions;

public class MediaFileErrorCodes
{
    public readonly ErrorCode REPLACEMENT_TYPE_MISMATCH = new ErrorCode
    {
        Code = "REPLACEMENT_TYPE_MISMATCH",
        Message = "OBROVIK_PROVIDER_MEDIA_REPLACEMENT_TYPE_MISMATCH",
        AdditionalErrorInformation = null!,
        Type = "Media"
    };

    public readonly ErrorCode REPLACEMENT_NOT_STORED = new ErrorCode
    {
        Code = "REPLACEMENT_NOT_STORED",
        Message = "OBROVIK_PROVIDER_MEDIA_REPLACEMENT_NOT_STORED",
        AdditionalErrorInformation = null!,
        Type = "Media"
    };
}

public static class MediaFileErrorCodesExtension
{
    public static MediaFileErrorCodes MediaFiles(this ErrorCodes ec)
    {
        // Each call builds a new instance, so the ErrorCode objects from separate calls are
        // distinct references; compare them by Code rather than by reference.
        return new MediaFileErrorCodes();
    }
}
