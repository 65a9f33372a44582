/*
 * Shared speech constants: the character that joins a plugin name to a voice, and the two audio
 * format names.
 */
namespace TalteRex.Abstractions.Providers.Speech;

public class SpeechProviderConstants
{
    public const char VoiceSeparator = ':';

    public static class Formats
    {
        public const string Wav = "wav";
        public const string Mp3 = "mp3";
    }
}
