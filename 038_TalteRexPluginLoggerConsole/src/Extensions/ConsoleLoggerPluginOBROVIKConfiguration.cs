/*
 * Supplies the settings key under which the console logger's minimum level is stored and read.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Logger.Console.Extensions
{
    public class ConsoleLoggerPluginOBROVIKConfiguration
    {
        public string DefaultLogLevel = "OBROVIK_PLUGIN_LOGGER_CONSOLE_DEFAULT_LOG_LEVEL";
    }

    public static class ConsoleLoggerPluginOBROVIKConfigurationExtension
    {
        /// <summary>
        /// Ignores its receiver and returns a new instance on each call.
        /// </summary>
        public static ConsoleLoggerPluginOBROVIKConfiguration ConsoleLogger(this PluginOBROVIKConfiguration ev)
        {
            return new ConsoleLoggerPluginOBROVIKConfiguration();
        }
    }
}
