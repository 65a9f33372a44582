/*
 * Success codes for the two speech operations, reached through SuccessCodes.Speech(); message keys
 * use the OBROVIK_PROVIDER_SPEECH_ prefix and Type is "Speech".
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Speech;

public class SpeechSuccessCodes
{
    public readonly SuccessCode SPEECH_SYNTHESIZED = new SuccessCode() { Code = "SPEECH_SYNTHESIZED", Message = "OBROVIK_PROVIDER_SPEECH_SPEECH_SYNTHESIZED", Type = "Speech" };
    public readonly SuccessCode VOICES_LOADED = new SuccessCode() { Code = "VOICES_LOADED", Message = "OBROVIK_PROVIDER_SPEECH_VOICES_LOADED", Type = "Speech" };
}

/// <summary>Extension methods for the Speech success code group.</summary>
public static class SpeechSuccessCodeExtension
{
    /// <summary>
    /// Returns a new SpeechSuccessCodes on each call and does not read its receiver.
    /// </summary>
    public static SpeechSuccessCodes Speech(this SuccessCodes sc)
        => new SpeechSuccessCodes();
}
