/*
 * Failure codes for the combined crypto provider, joining the encryption and hash error sets under
 * ErrorCodes.Crypto(). Message repeats Code instead of using a provider-prefixed key. Every code
 * is typed Crypto except the three Validation ones.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Crypto;

public class CryptoErrorCodes
{
    /// <summary>
    /// Same Code as EncryptionErrorCodes.KEY_NOT_VALID but a different Message, so match on Code
    /// when a result may come from either provider.
    /// </summary>
    public readonly ErrorCode KEY_NOT_VALID = new ErrorCode
    {
        Code = "KEY_NOT_VALID",
        Message = "KEY_NOT_VALID",
        Type = "Validation"
    };

    public readonly ErrorCode KEY_CREATION_FAILED = new ErrorCode
    {
        Code = "KEY_CREATION_FAILED",
        Message = "KEY_CREATION_FAILED",
        Type = "Crypto"
    };

    public readonly ErrorCode KEY_NOT_FOUND = new ErrorCode
    {
        Code = "KEY_NOT_FOUND",
        Message = "KEY_NOT_FOUND",
        Type = "Validation"
    };

    public readonly ErrorCode DATA_CANNOT_BE_EMPTY = new ErrorCode
    {
        Code = "DATA_CANNOT_BE_EMPTY",
        Message = "DATA_CANNOT_BE_EMPTY",
        Type = "Validation"
    };

    /// <summary>
    /// Encryption failures appear here as DATA_CRYPTO_FAILED, not DATA_ENCRYPTION_FAILED.
    /// </summary>
    public readonly ErrorCode DATA_CRYPTO_FAILED = new ErrorCode
    {
        Code = "DATA_CRYPTO_FAILED",
        Message = "DATA_CRYPTO_FAILED",
        Type = "Crypto"
    };

    public readonly ErrorCode DATA_DECRYPTION_FAILED = new ErrorCode
    {
        Code = "DATA_DECRYPTION_FAILED",
        Message = "DATA_DECRYPTION_FAILED",
        Type = "Crypto"
    };

    /// <summary>
    /// Hash failures carry Type Crypto here, whereas the hash provider types them Hash.
    /// </summary>
    public readonly ErrorCode FAILED_TO_GENERATE_HASH = new ErrorCode
    {
        Code = "FAILED_TO_GENERATE_HASH",
        Message = "FAILED_TO_GENERATE_HASH",
        Type = "Crypto"
    };

    public readonly ErrorCode INVALID_HASH = new ErrorCode
    {
        Code = "INVALID_HASH",
        Message = "INVALID_HASH",
        Type = "Crypto"
    };

    public readonly ErrorCode INVALID_OPERATION = new ErrorCode
    {
        Code = "INVALID_OPERATION",
        Message = "INVALID_OPERATION",
        Type = "Crypto"
    };
}

public static class CryptoErrorCodeExtension
{
    public static CryptoErrorCodes Crypto(this ErrorCodes ec) => new();
}
