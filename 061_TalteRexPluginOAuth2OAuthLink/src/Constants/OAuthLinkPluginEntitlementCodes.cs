/*
 * Key names for the extension's entitlements: its tier and its client limit.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Constants;

/// <summary>
/// Entitlement code constants for OAuth2 plugin features.
/// </summary>
public class OAuthLinkPluginEntitlementCodes
{
    public const string OAuth2Tier = "OBROVIK_OAUTH2_TIER";

    public const string MaxClients = "OBROVIK_OAUTH2_MAX_CLIENTS";
}
