/*
 * Adds an AccessManager() extension on PluginOBROVIKConfiguration that returns a new, empty
 * configuration object; the ev argument is not read.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Plugin.Authorization.AccessManager.Extensions;
public class AccessManagerAuthorizationPluginOBROVIKConfiguration
{
}

public static class AccessManagerAuthorizationPluginOBROVIKConfigurationExtension
{
    public static AccessManagerAuthorizationPluginOBROVIKConfiguration AccessManager(
        this PluginOBROVIKConfiguration ev)
    {
        return new AccessManagerAuthorizationPluginOBROVIKConfiguration();
    }
}
