/*
 * Adds a FileMedia() accessor on PluginOBROVIKConfiguration that returns a new
 * FileMediaOBROVIKConfiguration, which declares no settings.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Media.File.Extensions
{
    public class FileMediaOBROVIKConfiguration
    {
    }
    public static class FileMediaOBROVIKConfigurationExtension
    {
        public static FileMediaOBROVIKConfiguration FileMedia(this PluginOBROVIKConfiguration _)
        {
            return new FileMediaOBROVIKConfiguration();
        }
    }


}
