/*
 * Exposes the key-size setting name through an AESRSA extension on PluginOBROVIKConfiguration.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Encryption.AESRSA.Extensions;

public class AESRSAEncryptionPluginOBROVIKConfiguration
{
    public string KeySize = "OBROVIK_PLUGIN_ENCRYPTION_AESRSA_KEY_SIZE";
}

public static class AESRSAEncryptionPluginOBROVIKConfigurationExtension
{
    public static AESRSAEncryptionPluginOBROVIKConfiguration AESRSA(this PluginOBROVIKConfiguration ev)
    {
        // Ignores the receiver and creates a new instance on every call.
        return new AESRSAEncryptionPluginOBROVIKConfiguration();
    }
}
