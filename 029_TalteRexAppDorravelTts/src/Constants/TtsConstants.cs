namespace TalteRex.App.Dorravel.Tts.Constants;

public static class TtsConstants
{
    /// <summary>The voices the speech service knows by name; "alba" is the app's default.</summary>
    public static readonly HashSet<string> SupportedVoices = new(StringComparer.Ordinal)
    {
        "alba", "marius", "javert", "jean", "fantine", "cosette", "eponine", "azelma"
    };
}
