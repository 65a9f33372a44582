/*
 * Supplies the configuration key for the ZIP plugin's output directory, reached as
 * Plugin().ZipArchive().OutputDirectory and passed to GetConfig by the plugin.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Archive.Zip.Extensions;

public class ZipArchivePluginOBROVIKConfiguration
{
    public string OutputDirectory = "OBROVIK_PLUGIN_ARCHIVE_ZIP_OUTPUT_DIR";

}
public static class ZipArchivePluginOBROVIKConfigurationExtension
{
    public static ZipArchivePluginOBROVIKConfiguration ZipArchive(this PluginOBROVIKConfiguration pluginOBROVIKConfiguration)
    {
        return new ZipArchivePluginOBROVIKConfiguration();
    }
}
