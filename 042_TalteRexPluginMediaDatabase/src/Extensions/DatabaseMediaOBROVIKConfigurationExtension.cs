/*
 * Supplies an empty configuration object for the database media plugin, reached as an extension on
 * PluginOBROVIKConfiguration; each call returns a fresh instance and ignores the receiver.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Media.Database.Extensions
{
    public class DatabaseMediaOBROVIKConfiguration
    {

    }

    public static class DatabaseMediaOBROVIKConfigurationExtension
    {
        public static DatabaseMediaOBROVIKConfiguration DatabaseMedia(this PluginOBROVIKConfiguration _)
        {
            return new DatabaseMediaOBROVIKConfiguration();
        }
    }
}
