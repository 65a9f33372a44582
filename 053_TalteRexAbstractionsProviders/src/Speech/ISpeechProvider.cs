/*
 * Host-facing speech operations that take an untyped request; ISpeechProviderPlugin holds the
 * typed counterparts.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Speech;

/// <summary>Interface defining standard Speech synthesis operations.</summary>
public interface ISpeechProvider
{
    Task<APIResult> Synthesize(object obj);
    Task<APIResult> ListVoices(object obj);
}
