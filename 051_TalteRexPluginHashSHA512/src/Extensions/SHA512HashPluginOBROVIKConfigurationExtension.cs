/*
 * Adds a SHA512Hash extension to the plugin configuration type, which returns a new, empty
 * configuration object for this plugin.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Hash.SHA512.Extensions;

public class SHA512HashPluginOBROVIKConfiguration
{ 
    public SHA512HashPluginOBROVIKConfiguration() {}
}

public static class SHA512HashPluginOBROVIKConfigurationExtension
{
    public static SHA512HashPluginOBROVIKConfiguration SHA512Hash(this PluginOBROVIKConfiguration ev)
    {
        return new SHA512HashPluginOBROVIKConfiguration();
    }
}
