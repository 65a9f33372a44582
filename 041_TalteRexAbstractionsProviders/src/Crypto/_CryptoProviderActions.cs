/*
 * Action strings for all five crypto operations, the encryption ones plus hash and validate, each
 * a fresh instance from ProviderActions.Crypto().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Crypto;

public class CryptoProviderActions
{
    public string Encrypt = "OBROVIK_PROVIDER_CRYPTO_ENCRYPT";
    public string Decrypt = "OBROVIK_PROVIDER_CRYPTO_DECRYPT";
    public string RotateKey = "OBROVIK_PROVIDER_CRYPTO_ROTATE_KEY";
    public string Hash = "OBROVIK_PROVIDER_CRYPTO_HASH";
    public string Validate = "OBROVIK_PROVIDER_CRYPTO_VALIDATE";
}

public static class CryptoProviderActionsExtension
{
    public static CryptoProviderActions Crypto(this ProviderActions ev) => new();
}
