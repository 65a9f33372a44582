/*
 * Holds the entitlement code name for the maximum-policies entitlement.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Constants;
public class AccessManagerAuthorizationPluginEntitlementCodes
{
    public const string OBROVIK_AUTHORIZATION_MAX_POLICIES = "OBROVIK_AUTHORIZATION_MAX_POLICIES";
}
