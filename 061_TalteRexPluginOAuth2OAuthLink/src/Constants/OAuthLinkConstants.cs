/*
 * Names the data collections the plugin uses, the OAuth2 offline_access scope value, and the
 * entitlement codes for the OAuth2 tier and the client limit. All are compile-time constants, so
 * any assembly that references them copies in their values when it is built.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Constants;

public class OAuthLinkPluginCollections
{
    public const string Media = "OBROVIK_PROVIDER_MEDIA";   
    public const string Clients = "OBROVIK_PROVIDER_OAUTH2_CLIENTS";
    public const string Scopes = "OBROVIK_PROVIDER_OAUTH2_SCOPES";
    public const string Forms = "OBROVIK_PROVIDER_OAUTH2_FORMS";
    public const string Users = "OBROVIK_PROVIDER_AUTHENTICATION_USERS";
    public const string Roles = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES";
    public const string UserRoles = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES";
    public const string Sessions = "OBROVIK_PROVIDER_OAUTH2_SESSIONS";
    public const string Policies = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES";
    public const string PolicyAttributes = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES";
    public const string PolicyAttributeTypes = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES";
    
    // OAuth2 scope constants
    public const string OfflineAccessScope = "offline_access";
}

/// <summary>
/// Entitlement keys are kept apart from collection names: one marks the OAuth2 tier and the other
/// the limit on clients.
/// </summary>
public class OAuthLinkPluginEntitlementCodes
{
    // Feature entitlements
    public const string OAuth2Tier = "OBROVIK_OAUTH2_TIER";
    
    // Limit entitlements
    public const string MaxClients = "OBROVIK_OAUTH2_MAX_CLIENTS";
}
