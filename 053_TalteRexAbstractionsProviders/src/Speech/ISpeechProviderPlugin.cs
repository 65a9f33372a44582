/*
 * Contract that each speech back-end implements: it declares its capabilities and a voice prefix,
 * and serves typed synthesis and voice-list requests.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Speech;

/// <summary>
/// Interface for backend dotnet plugins that want to implement their own Speech provider logic.
/// </summary>
public interface ISpeechProviderPlugin
{
    /// <summary>
    /// Returns the SpeechCapability values this plugin supports, such as Ssml or Streaming in
    /// addition to Synthesis.
    /// </summary>
    IEnumerable<SpeechCapability> GetCapabilities();

    /// <summary>
    /// The voice prefix used by this plugin for routing (eg. "openai").
    /// </summary>
    string GetVoicePrefix();

    Task<APIResult> Synthesize(SpeechSynthesizeRequestModel request);
    Task<APIResult> ListVoices(SpeechVoicesRequestModel request);
}
