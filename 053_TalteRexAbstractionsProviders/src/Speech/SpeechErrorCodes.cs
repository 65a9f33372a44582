/*
 * Groups the speech error codes and exposes them on ErrorCodes through the Speech() extension, so
 * callers write something like errorCodes.Speech().TEXT_IS_EMPTY. Each code has a short Code, a
 * message key made of the OBROVIK_PROVIDER_SPEECH_ prefix followed by the Code, and Type "Speech".
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Speech;

public class SpeechErrorCodes
{
    /// <summary>
    /// PLUGIN_NOT_FOUND, CAPABILITY_NOT_SUPPORTED, INVALID_REQUEST and REQUEST_FAILED reuse Code
    /// strings that also appear in LLMErrorCodes, so only Message and Type tell the two groups
    /// apart.
    /// </summary>
    public readonly ErrorCode PLUGIN_NOT_FOUND = new ErrorCode() { Code = "PLUGIN_NOT_FOUND", Message = "OBROVIK_PROVIDER_SPEECH_PLUGIN_NOT_FOUND", Type = "Speech" };
    public readonly ErrorCode VOICE_NOT_FOUND = new ErrorCode() { Code = "VOICE_NOT_FOUND", Message = "OBROVIK_PROVIDER_SPEECH_VOICE_NOT_FOUND", Type = "Speech" };
    public readonly ErrorCode CAPABILITY_NOT_SUPPORTED = new ErrorCode() { Code = "CAPABILITY_NOT_SUPPORTED", Message = "OBROVIK_PROVIDER_SPEECH_CAPABILITY_NOT_SUPPORTED", Type = "Speech" };
    public readonly ErrorCode INVALID_REQUEST = new ErrorCode() { Code = "INVALID_REQUEST", Message = "OBROVIK_PROVIDER_SPEECH_INVALID_REQUEST", Type = "Speech" };
    public readonly ErrorCode TEXT_IS_EMPTY = new ErrorCode() { Code = "TEXT_IS_EMPTY", Message = "OBROVIK_PROVIDER_SPEECH_TEXT_IS_EMPTY", Type = "Speech" };
    public readonly ErrorCode TEXT_TOO_LONG = new ErrorCode() { Code = "TEXT_TOO_LONG", Message = "OBROVIK_PROVIDER_SPEECH_TEXT_TOO_LONG", Type = "Speech" };
    public readonly ErrorCode FORMAT_NOT_SUPPORTED = new ErrorCode() { Code = "FORMAT_NOT_SUPPORTED", Message = "OBROVIK_PROVIDER_SPEECH_FORMAT_NOT_SUPPORTED", Type = "Speech" };
    public readonly ErrorCode REQUEST_FAILED = new ErrorCode() { Code = "REQUEST_FAILED", Message = "OBROVIK_PROVIDER_SPEECH_REQUEST_FAILED", Type = "Speech" };
}

/// <summary>Extension methods for the Speech error code group.</summary>
public static class SpeechErrorCodeExtension
{
    /// <summary>
    /// Ignores its receiver and builds a new SpeechErrorCodes on every call, which also constructs
    /// all eight ErrorCode objects again.
    /// </summary>
    public static SpeechErrorCodes Speech(this ErrorCodes ec)
        => new SpeechErrorCodes();
}
