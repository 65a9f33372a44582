/*
 * Speech features a plugin can report from GetCapabilities; values are numbered from zero in
 * declaration order.
 */
namespace TalteRex.Abstractions.Providers.Speech;

/// <summary>Capabilities a Speech plugin can declare (text-to-speech).</summary>
public enum SpeechCapability
{
    Synthesis,
    Ssml,
    Streaming
}
