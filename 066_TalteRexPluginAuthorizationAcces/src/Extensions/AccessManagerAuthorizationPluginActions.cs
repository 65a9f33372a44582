/*
 * Exposes the access manager's action names through an extension on PluginActions, so callers
 * reach them with a chain ending in AccessManagerAuthorization().
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Plugin.Authorization.AccessManager.Extensions;
public class AccessManagerAuthorizationPluginActions
{
    /// <summary>
    /// These are mutable instance fields, but each call to the extension returns a fresh instance,
    /// so changing one does not carry over to later calls.
    /// </summary>
    public string GetPolicyData = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_GET_POLICY_DATA";
    public string InsertPolicyRecord = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_INSERT_POLICY_RECORD";
    public string UpdatePolicyRecord = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_UPDATE_POLICY_RECORD";
    public string DeletePolicyRecord = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_DELETE_POLICY_RECORD";
    public string SyncOrganizationAdminSubject = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_SYNC_ORGANIZATION_ADMIN_SUBJECT";
}

public static class AccessManagerAuthorizationPluginActionsExtension
{
    public static AccessManagerAuthorizationPluginActions AccessManagerAuthorization(this PluginActions ev)
    {
        return new AccessManagerAuthorizationPluginActions();
    }
}
