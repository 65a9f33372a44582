/*
 * Defines the plugin's own error codes and reaches them through a FileMedia() extension on
 * ErrorCodes, so they are used like the shared groups, as ErrorCodes.Get().FileMedia().X. Each
 * call builds a new FileMediaErrorCodes, so every ErrorCode object is fresh.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Media.File.Extensions
{
    public class FileMediaErrorCodes
    {
        /// <summary>
        /// Message holds a key made from the plugin code plus the error code, not display text.
        /// </summary>
        public readonly ErrorCode ENTITLEMENT_INSUFICENT = new()
        {
            Code = "ENTITLEMENT_INSUFICENT",
            Message = "OBROVIK_PLUGIN_MEDIA_FILE_ENTITLEMENT_INSUFICENT",
            Type = "FileMedia"
        };

        public readonly ErrorCode MEDIA_PATH_NOT_FOUND = new()
        {
            Code = "MEDIA_PATH_NOT_FOUND",
            Message = "OBROVIK_PLUGIN_MEDIA_FILE_MEDIA_PATH_NOT_FOUND",
            AdditionalErrorInformation = "",
            Type = "FileMedia"
        };

        public readonly ErrorCode MEDIA_STORAGE_LIMIT_EXCEEDED = new()
        {
            Code = "MEDIA_STORAGE_LIMIT_EXCEEDED",
            Message = "OBROVIK_PLUGIN_MEDIA_FILE_MEDIA_STORAGE_LIMIT_EXCEEDED",
            AdditionalErrorInformation = "",
            Type = "FileMedia"
        };
    }
    public static class FileMediaErrorCodeExtension
    {
        public static FileMediaErrorCodes FileMedia(this ErrorCodes ec)
        {
            return new FileMediaErrorCodes();
        }
    }
}
