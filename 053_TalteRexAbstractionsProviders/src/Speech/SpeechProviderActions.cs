/*
 * Action names for speech synthesis and voice listing, matching the two ISpeechProvider methods
 * and exposed through ProviderActions.Speech().
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.AI;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.Abstractions.Providers.Speech;

namespace TalteRex.Abstractions.Providers.Speech;

public class SpeechProviderActions
{
    // Speech
    public string Synthesize = "OBROVIK_PROVIDER_SPEECH_SYNTHESIZE";
    public string ListVoices = "OBROVIK_PROVIDER_SPEECH_LIST_VOICES";
}

/// <summary>Extension methods for the Speech action group.</summary>
public static class SpeechProviderActionsExtension
{
    /// <summary>
    /// Creates a new SpeechProviderActions on every call; the receiver only selects which extension
    /// applies.
    /// </summary>
    public static SpeechProviderActions Speech(this ProviderActions ev)
        => new SpeechProviderActions();
}
