/*
 * The file logger's own result codes, reached as ErrorCodes.Get().FileLogger().X and
 * SuccessCodes.Get().FileLogger().X.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Logger.File.Extensions
{
    /// <summary>
    /// Error codes of the file logger: Code is the short name, Message carries the prefixed key and
    /// Type groups them under FileLogger.
    /// </summary>
    public class FileLoggerErrorCodes
    {
        public readonly ErrorCode DATA_NOT_FOUND = new()
        {
            Code = "DATA_NOT_FOUND",
            Message = "OBROVIK_PLUGIN_LOGGER_FILE_DATA_NOT_FOUND",
            Type = "FileLogger"
        };
    }

    /// <summary>
    /// Success codes of the file logger, built the same way as its error codes.
    /// </summary>
    public class FileLoggerSuccessCodes
    {
        public readonly SuccessCode DATA_LOADED_SUCCESSFULLY = new()
        {
            Code = "DATA_LOADED_SUCCESSFULLY",
            Message = "OBROVIK_PLUGIN_LOGGER_FILE_DATA_LOADED_SUCCESSFULLY",
            Type = "FileLogger"
        };
    }

    /// <summary>
    /// Each FileLogger() call builds a new holder, so callers get fresh readonly code objects every
    /// time.
    /// </summary>
    public static class FileLoggerCodeExtension
    {
        /// <summary>
        /// The ErrorCodes receiver is not read; it only selects this overload.
        /// </summary>
        public static FileLoggerErrorCodes FileLogger(this ErrorCodes ec)
        {
            return new FileLoggerErrorCodes();
        }

        /// <summary>
        /// The SuccessCodes receiver is not read; it only selects this overload.
        /// </summary>
        public static FileLoggerSuccessCodes FileLogger(this SuccessCodes sc)
        {
            return new FileLoggerSuccessCodes();
        }
    }
}
