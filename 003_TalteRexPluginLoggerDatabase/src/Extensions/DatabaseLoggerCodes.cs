/*
 * The database logger's own result codes, reached as ErrorCodes.Get().DatabaseLogger().X and
 * SuccessCodes.Get().DatabaseLogger().X.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Logger.Database.Extensions
{
    /// <summary>
    /// Each instance creates its own ErrorCode objects as readonly fields, so a field cannot be
    /// pointed at another object.
    /// </summary>
    public class DatabaseLoggerErrorCodes
    {
        /// <summary>
        /// Message is the bare Code behind the plugin's prefix, and Type marks the code as the
        /// database logger's.
        /// </summary>
        public readonly ErrorCode DATA_NOT_FOUND = new()
        {
            Code = "DATA_NOT_FOUND",
            Message = "OBROVIK_PLUGIN_LOGGER_DATABASE_DATA_NOT_FOUND",
            Type = "DatabaseLogger"
        };
    }

    public class DatabaseLoggerSuccessCodes
    {
        public readonly SuccessCode DATA_LOADED_SUCCESSFULLY = new()
        {
            Code = "DATA_LOADED_SUCCESSFULLY",
            Message = "OBROVIK_PLUGIN_LOGGER_DATABASE_DATA_LOADED_SUCCESSFULLY",
            Type = "DatabaseLogger"
        };
    }

    public static class DatabaseLoggerCodeExtension
    {
        /// <summary>
        /// Returns a new instance on every call, and the ErrorCodes argument is not read.
        /// </summary>
        public static DatabaseLoggerErrorCodes DatabaseLogger(this ErrorCodes ec)
        {
            return new DatabaseLoggerErrorCodes();
        }

        /// <summary>
        /// Does the same for SuccessCodes, again building a new instance on each call.
        /// </summary>
        public static DatabaseLoggerSuccessCodes DatabaseLogger(this SuccessCodes sc)
        {
            return new DatabaseLoggerSuccessCodes();
        }
    }
}
