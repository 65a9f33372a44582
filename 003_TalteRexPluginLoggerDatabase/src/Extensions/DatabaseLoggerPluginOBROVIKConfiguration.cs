/*
 * Supplies the settings key under which the database logger's minimum level is stored and read.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Logger.Database.Extensions
{
    public class DatabaseLoggerPluginOBROVIKConfiguration
    {
        public string DefaultLogLevel = "OBROVIK_PLUGIN_LOGGER_DATABASE_DEFAULT_LOG_LEVEL";
    }

    public static class DatabaseLoggerPluginOBROVIKConfigurationExtension
    {
        public static DatabaseLoggerPluginOBROVIKConfiguration DatabaseLogger(this PluginOBROVIKConfiguration ev)
        {
            return new DatabaseLoggerPluginOBROVIKConfiguration();
        }
    }
}
