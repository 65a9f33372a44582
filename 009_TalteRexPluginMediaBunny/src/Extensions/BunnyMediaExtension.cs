/*
 * Adds a BunnyMedia step to the plugin configuration chain, returning an empty marker object that
 * further extensions can target.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Media.Bunny.Extensions
{
    public class BunnyMediaOBROVIKConfiguration
    {
        // Typed marker object for the fluent extension chain
    }

    public static class BunnyMediaOBROVIKConfigurationExtension
    {
        public static BunnyMediaOBROVIKConfiguration BunnyMedia(this PluginOBROVIKConfiguration _)
        {
            return new BunnyMediaOBROVIKConfiguration();
        }
    }
}
