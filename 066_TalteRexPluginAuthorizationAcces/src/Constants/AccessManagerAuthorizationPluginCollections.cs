/*
 * Names of the six stored collections the access manager reads. AccessManagerInitializer loads
 * collections with these same names, written as string literals, into the matching PolicyStore
 * lists. Roles carries a provider prefix instead of the plugin one.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Constants;
public class AccessManagerAuthorizationPluginCollections
{
    public const string PolicyAttributes = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES";
    public const string PolicyAttributeTypes = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES";
    public const string PolicyComponents = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENTS";
    public const string PolicyComponentTypes = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENT_TYPES";
    public const string Policies = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES";
    public const string Roles = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES";
}
