/*
 * The text-to-speech app's result codes, reached through ErrorCodes.Get().DorravelTtsApp() and
 * SuccessCodes.Get().DorravelTtsApp(); Code and Message are the field name.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Dorravel.Tts.Extensions;

/// <summary>
/// Five error results for the speech app, built anew with each instance of this class. All share
/// Type "Tts", which is the only field telling them apart from codes of other apps that use the
/// same Code and Message scheme.
/// </summary>
public class DorravelTtsAppErrorCodes
{
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_TTS_INVALID_REQUEST_DATA = new() { Code = "OBROVIK_APP_DORRAVEL_TTS_INVALID_REQUEST_DATA", Message = "OBROVIK_APP_DORRAVEL_TTS_INVALID_REQUEST_DATA", Type = "Tts" };
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_TTS_TEXT_IS_REQUIRED = new() { Code = "OBROVIK_APP_DORRAVEL_TTS_TEXT_IS_REQUIRED", Message = "OBROVIK_APP_DORRAVEL_TTS_TEXT_IS_REQUIRED", Type = "Tts" };
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_TTS_INVALID_VOICE = new() { Code = "OBROVIK_APP_DORRAVEL_TTS_INVALID_VOICE", Message = "OBROVIK_APP_DORRAVEL_TTS_INVALID_VOICE", Type = "Tts" };
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_TTS_API_FAILED = new() { Code = "OBROVIK_APP_DORRAVEL_TTS_API_FAILED", Message = "OBROVIK_APP_DORRAVEL_TTS_API_FAILED", Type = "Tts" };
    public readonly ErrorCode OBROVIK_APP_DORRAVEL_TTS_HISTORY_NOT_FOUND = new() { Code = "OBROVIK_APP_DORRAVEL_TTS_HISTORY_NOT_FOUND", Message = "OBROVIK_APP_DORRAVEL_TTS_HISTORY_NOT_FOUND", Type = "Tts" };
}

/// <summary>
/// Four success results built the same way. Both classes expose plain readonly fields, so the set
/// of codes is fixed at compile time and cannot grow at run time.
/// </summary>
public class DorravelTtsAppSuccessCodes
{
    public readonly SuccessCode OBROVIK_APP_DORRAVEL_TTS_SPEECH_SYNTHESIZED = new() { Code = "OBROVIK_APP_DORRAVEL_TTS_SPEECH_SYNTHESIZED", Message = "OBROVIK_APP_DORRAVEL_TTS_SPEECH_SYNTHESIZED", Type = "Tts" };
    public readonly SuccessCode OBROVIK_APP_DORRAVEL_TTS_HISTORY_LOADED = new() { Code = "OBROVIK_APP_DORRAVEL_TTS_HISTORY_LOADED", Message = "OBROVIK_APP_DORRAVEL_TTS_HISTORY_LOADED", Type = "Tts" };
    public readonly SuccessCode OBROVIK_APP_DORRAVEL_TTS_HISTORY_DELETED = new() { Code = "OBROVIK_APP_DORRAVEL_TTS_HISTORY_DELETED", Message = "OBROVIK_APP_DORRAVEL_TTS_HISTORY_DELETED", Type = "Tts" };
    public readonly SuccessCode OBROVIK_APP_DORRAVEL_TTS_ALL_HISTORY_DELETED = new() { Code = "OBROVIK_APP_DORRAVEL_TTS_ALL_HISTORY_DELETED", Message = "OBROVIK_APP_DORRAVEL_TTS_ALL_HISTORY_DELETED", Type = "Tts" };
}

public static class DorravelTtsAppCodesExtension
{
    /// <summary>
    /// Returns a new instance on every call, so each lookup builds all five ErrorCode objects
    /// again; nothing is cached between calls.
    /// </summary>
    public static DorravelTtsAppErrorCodes DorravelTtsApp(this ErrorCodes ec) => new();

    /// <summary>
    /// Same for the success side: each call builds the four SuccessCode objects afresh.
    /// </summary>
    public static DorravelTtsAppSuccessCodes DorravelTtsApp(this SuccessCodes sc) => new();
}
