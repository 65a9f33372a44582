namespace TalteRex.App.Dorravel.Tts.Enums;

/// <summary>The caller's OBROVIK_TTS_TIER, in rising order: the app compares tiers by their values.</summary>
public enum TtsTierLevel
{
    NONE,
    BASIC,
    ADVANCED
}
