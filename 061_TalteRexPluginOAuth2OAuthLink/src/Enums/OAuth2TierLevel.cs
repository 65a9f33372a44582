namespace TalteRex.Plugin.OAuth2.OAuthLink.Enums;

/// <summary>
/// The plan tiers read from the OBROVIK_OAUTH2_TIER entitlement, lowest first, so a tier compares below the ones it doesn't reach.
/// </summary>
public enum OAuth2TierLevel
{
    NONE,
    BASIC,
    ADVANCED,
    ENTERPRISE
}
