/*
 * Success codes for the encryption provider covering key creation, key loading, encryption,
 * decryption and key generation. Each is typed Encryption, carries a provider-prefixed message key
 * and is obtained through SuccessCodes.Encryption().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Encryption;

public class EncryptionSuccessCodes
{
    public readonly SuccessCode KEY_CREATED = new SuccessCode
    {
        Code = "KEY_CREATED",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_KEY_CREATED",
        Type = "Encryption"
    };

    public readonly SuccessCode ENCRYPTION_KEYS_LOADED = new SuccessCode
    {
        Code = "ENCRYPTION_KEYS_LOADED",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_ENCRYPTION_KEYS_LOADED",
        Type = "Encryption"
    };

    /// <summary>
    /// Declared as a success code, so absent keys are reported here without an error, unlike the
    /// key store's KEY_NOT_FOUND.
    /// </summary>
    public readonly SuccessCode ENCRYPTION_KEYS_NOT_FOUND = new SuccessCode
    {
        Code = "ENCRYPTION_KEYS_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_ENCRYPTION_KEYS_NOT_FOUND",
        Type = "Encryption"
    };

    public readonly SuccessCode DATA_ENCRYPTED = new SuccessCode
    {
        Code = "DATA_ENCRYPTED",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_DATA_ENCRYPTED",
        Type = "Encryption"
    };

    public readonly SuccessCode DATA_DECRYPTED = new SuccessCode
    {
        Code = "DATA_DECRYPTED",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_DATA_DECRYPTED",
        Type = "Encryption"
    };

    /// <summary>
    /// Same Code text as the Crypto set's GENERATE_AESRSA_KEYS; Type tells them apart.
    /// </summary>
    public readonly SuccessCode GENERATE_AESRSA_KEYS = new SuccessCode
    {
        Code = "GENERATE_AESRSA_KEYS",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_GENERATE_AESRSA_KEYS",
        Type = "Encryption"
    };
}

public static class EncryptionSuccessCodeExtension
{
    public static EncryptionSuccessCodes Encryption(this SuccessCodes sc) => new();
}
