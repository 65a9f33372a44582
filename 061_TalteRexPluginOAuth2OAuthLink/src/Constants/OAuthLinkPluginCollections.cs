/*
 * Names the data collections the extension reads and writes, including role and policy collections
 * whose names carry other components' prefixes.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Constants;

public class OAuthLinkPluginCollections
{
    public const string Clients = "OBROVIK_PROVIDER_OAUTH2_CLIENTS";
    public const string Scopes = "OBROVIK_PROVIDER_OAUTH2_SCOPES";
    public const string Forms = "OBROVIK_PROVIDER_OAUTH2_FORMS";
    public const string Roles = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES";
    public const string UserRoles = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES";
    public const string Sessions = "OBROVIK_PROVIDER_OAUTH2_SESSIONS";
    public const string Policies = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES";
    public const string PolicyAttributes = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES";
    public const string PolicyAttributeTypes = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES";
    /// <summary>
    /// Not a collection name: this is the scope string offline_access, kept here with the other
    /// constants.
    /// </summary>
    public const string OfflineAccessScope = "offline_access";
}
