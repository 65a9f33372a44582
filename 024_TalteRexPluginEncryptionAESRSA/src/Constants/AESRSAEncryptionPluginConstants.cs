/*
 * Declares compile-time constant names for the keys and settings sections.
 */
namespace TalteRex.Plugin.Encryption.AESRSA.Constants;

public class AESRSAEncryptionPluginConstants
{
    public const string Keys = "Keys";
    public const string Settings = "Settings";
}
