/*
 * Supplies the settings keys under which the file logger's minimum level and rolling interval are
 * stored and read.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Logger.File.Extensions
{
    public class FileLoggerPluginOBROVIKConfiguration
    {
        public string DefaultLogLevel = "OBROVIK_PLUGIN_LOGGER_FILE_DEFAULT_LOG_LEVEL";
        public string RollingInterval = "OBROVIK_PLUGIN_LOGGER_FILE_ROLLING_INTERVAL";
    }

    public static class FileLoggerPluginOBROVIKConfigurationExtension
    {
        public static FileLoggerPluginOBROVIKConfiguration FileLogger(this PluginOBROVIKConfiguration ev)
        {
            return new FileLoggerPluginOBROVIKConfiguration();
        }
    }
}
