/*
 * Success codes for the combined crypto provider, covering key work, encryption, decryption and
 * hashing. All are typed Crypto and reached through SuccessCodes.Crypto(), and Message repeats
 * Code.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Crypto;

public class CryptoSuccessCodes
{
    public readonly SuccessCode KEY_CREATED = new SuccessCode
    {
        Code = "KEY_CREATED",
        Message = "KEY_CREATED",
        Type = "Crypto"
    };

    public readonly SuccessCode CRYPTO_KEYS_LOADED = new SuccessCode
    {
        Code = "CRYPTO_KEYS_LOADED",
        Message = "CRYPTO_KEYS_LOADED",
        Type = "Crypto"
    };

    /// <summary>
    /// Counted as a success code, so missing keys do not surface as an error here.
    /// </summary>
    public readonly SuccessCode CRYPTO_KEYS_NOT_FOUND = new SuccessCode
    {
        Code = "CRYPTO_KEYS_NOT_FOUND",
        Message = "CRYPTO_KEYS_NOT_FOUND",
        Type = "Crypto"
    };

    public readonly SuccessCode DATA_ENCRYPTED = new SuccessCode
    {
        Code = "DATA_ENCRYPTED",
        Message = "DATA_ENCRYPTED",
        Type = "Crypto"
    };

    public readonly SuccessCode DATA_DECRYPTED = new SuccessCode
    {
        Code = "DATA_DECRYPTED",
        Message = "DATA_DECRYPTED",
        Type = "Crypto"
    };

    public readonly SuccessCode GENERATE_AESRSA_KEYS = new SuccessCode
    {
        Code = "GENERATE_AESRSA_KEYS",
        Message = "GENERATE_AESRSA_KEYS",
        Type = "Crypto"
    };

    /// <summary>
    /// HASH_CREATED and HASH_VALIDATED share Code text with the hash provider's codes, so compare
    /// Type as well when both providers are in play.
    /// </summary>
    public readonly SuccessCode HASH_CREATED = new SuccessCode
    {
        Code = "HASH_CREATED",
        Message = "HASH_CREATED",
        Type = "Crypto"
    };

    public readonly SuccessCode HASH_VALIDATED = new SuccessCode
    {
        Code = "HASH_VALIDATED",
        Message = "HASH_VALIDATED",
        Type = "Crypto"
    };
}

public static class CryptoSuccessCodeExtension
{
    public static CryptoSuccessCodes Crypto(this SuccessCodes sc) => new();
}
