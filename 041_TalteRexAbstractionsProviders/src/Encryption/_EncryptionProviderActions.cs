/*
 * Action strings for encrypt, decrypt and key rotation, the three operations IEncryptionProvider
 * exposes, returned fresh from ProviderActions.Encryption().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Encryption;

public class EncryptionProviderActions
{
    public string Encrypt = "OBROVIK_PROVIDER_ENCRYPTION_ENCRYPT";
    public string Decrypt = "OBROVIK_PROVIDER_ENCRYPTION_DECRYPT";
    public string RotateKey = "OBROVIK_PROVIDER_ENCRYPTION_ROTATE_KEY";
}

public static class EncryptionProviderActionsExtension
{
    public static EncryptionProviderActions Encryption(this ProviderActions ev) => new();
}
