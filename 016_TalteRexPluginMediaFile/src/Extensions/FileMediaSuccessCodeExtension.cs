/*
 * Defines the plugin's success code and reaches it through a FileMedia() extension on
 * SuccessCodes, mirroring the error-code extension; each call builds a new FileMediaSuccessCodes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Media.File.Extensions
{
    public class FileMediaSuccessCodes
    {
        public readonly SuccessCode ENTITLEMENT_VERIFIED = new()
        {
            Code = "ENTITLEMENT_VERIFIED",
            Message = "OBROVIK_PLUGIN_MEDIA_FILE_ENTITLEMENT_VERIFIED",
            Type = "FileMedia"
        };
    }
    public static class FileMediaSuccessCodeExtension
    {
        public static FileMediaSuccessCodes FileMedia(this SuccessCodes sc)
        {
            return new FileMediaSuccessCodes();
        }
    }
}
