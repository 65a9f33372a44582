/*
 * The speech-to-text app's result codes, reached through ErrorCodes.Get().DorravelSttApp() and
 * SuccessCodes.Get().DorravelSttApp(); Code and Message are the field name.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Dorravel.Stt.Extensions;

/// <summary>
/// The fields belong to each instance rather than being static, so every call to DorravelSttApp()
/// builds a fresh set of these objects and nothing is shared between calls.
/// </summary>
public class DorravelSttAppErrorCodes
{
    /// <summary>
    /// Every code here carries Type "Stt", the same tag the success codes use, so results from this
    /// app can be grouped by Type.
    /// </summary>
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_STT_INVALID_REQUEST_DATA = new() { Code = "OBROVIK_APP_DORRAVEL_STT_INVALID_REQUEST_DATA", Message = "OBROVIK_APP_DORRAVEL_STT_INVALID_REQUEST_DATA", Type = "Stt" };
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_STT_AUDIO_IS_REQUIRED = new() { Code = "OBROVIK_APP_DORRAVEL_STT_AUDIO_IS_REQUIRED", Message = "OBROVIK_APP_DORRAVEL_STT_AUDIO_IS_REQUIRED", Type = "Stt" };
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_STT_FILE_TOO_LARGE = new() { Code = "OBROVIK_APP_DORRAVEL_STT_FILE_TOO_LARGE", Message = "OBROVIK_APP_DORRAVEL_STT_FILE_TOO_LARGE", Type = "Stt" };
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_STT_MEDIA_NOT_FOUND = new() { Code = "OBROVIK_APP_DORRAVEL_STT_MEDIA_NOT_FOUND", Message = "OBROVIK_APP_DORRAVEL_STT_MEDIA_NOT_FOUND", Type = "Stt" };
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_STT_MEDIA_UNAVAILABLE = new() { Code = "OBROVIK_APP_DORRAVEL_STT_MEDIA_UNAVAILABLE", Message = "OBROVIK_APP_DORRAVEL_STT_MEDIA_UNAVAILABLE", Type = "Stt" };
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_STT_NOT_CONFIGURED = new() { Code = "OBROVIK_APP_DORRAVEL_STT_NOT_CONFIGURED", Message = "OBROVIK_APP_DORRAVEL_STT_NOT_CONFIGURED", Type = "Stt" };
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_STT_API_FAILED = new() { Code = "OBROVIK_APP_DORRAVEL_STT_API_FAILED", Message = "OBROVIK_APP_DORRAVEL_STT_API_FAILED", Type = "Stt" };
}

/// <summary>
/// These mirror the error codes in shape. A caller can tell success from failure by which class the
/// code comes from, and both carry the same Type.
/// </summary>
public class DorravelSttAppSuccessCodes
{
    public readonly SuccessCode OBROVIK_APP_DORRAVEL_STT_TRANSCRIBED = new() { Code = "OBROVIK_APP_DORRAVEL_STT_TRANSCRIBED", Message = "OBROVIK_APP_DORRAVEL_STT_TRANSCRIBED", Type = "Stt" };
    public readonly SuccessCode OBROVIK_APP_DORRAVEL_STT_MEDIA_LOADED = new() { Code = "OBROVIK_APP_DORRAVEL_STT_MEDIA_LOADED", Message = "OBROVIK_APP_DORRAVEL_STT_MEDIA_LOADED", Type = "Stt" };
}

/// <summary>
/// Extension methods attach these app codes to the shared ErrorCodes and SuccessCodes objects.
/// App-specific codes are then reached through the same Get() entry point as the generic ones.
/// </summary>
public static class DorravelSttAppCodesExtension
{
    /// <summary>
    /// The ec receiver is never read; the result depends only on the type being extended.
    /// </summary>
    public static DorravelSttAppErrorCodes DorravelSttApp(this ErrorCodes ec) => new();

    /// <summary>
    /// As with the error codes, the sc receiver is unused and each call returns a new instance.
    /// </summary>
    public static DorravelSttAppSuccessCodes DorravelSttApp(this SuccessCodes sc) => new();
}
