namespace TalteRex.App.Dorravel.Stt.Enums;

/// <summary>The caller's OBROVIK_STT_TIER; NONE refuses every action.</summary>
public enum SttTierLevel
{
    NONE,
    BASIC,
    ADVANCED,
    ENTERPRISE
}
