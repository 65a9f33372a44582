/*
 * Holds the entitlement code for the media storage limit as a compile-time constant.
 */
namespace TalteRex.Plugin.Media.File.Constants
{
    public class FileMediaPluginEntitlementCodes
    {
        public const string StorageLimit = "OBROVIK_MEDIA_STORAGE_LIMIT";
    }
}
