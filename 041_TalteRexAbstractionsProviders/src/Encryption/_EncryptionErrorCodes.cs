/*
 * Lists the encryption provider's failure codes for key validity, lookup and creation, empty
 * input, encrypt and decrypt failures and invalid operations. Each instance holds its own
 * ErrorCode objects, built through ErrorCodes.Encryption(), with a provider-prefixed message key.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Encryption;

public class EncryptionErrorCodes
{
    /// <summary>
    /// KEY_NOT_VALID, KEY_NOT_FOUND and DATA_CANNOT_BE_EMPTY carry Type Validation; the rest carry
    /// Encryption.
    /// </summary>
    public readonly ErrorCode KEY_NOT_VALID = new ErrorCode
    {
        Code = "KEY_NOT_VALID",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_KEY_NOT_VALID",
        Type = "Validation"
    };

    public readonly ErrorCode KEY_CREATION_FAILED = new ErrorCode
    {
        Code = "KEY_CREATION_FAILED",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_KEY_CREATION_FAILED",
        Type = "Encryption"
    };

    /// <summary>
    /// Shares its Code text with KeyStoreErrorCodes.KEY_NOT_FOUND, so only Message or Type tells
    /// the two apart.
    /// </summary>
    public readonly ErrorCode KEY_NOT_FOUND = new ErrorCode
    {
        Code = "KEY_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_KEY_NOT_FOUND",
        Type = "Validation"
    };

    public readonly ErrorCode DATA_CANNOT_BE_EMPTY = new ErrorCode
    {
        Code = "DATA_CANNOT_BE_EMPTY",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_DATA_CANNOT_BE_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode DATA_ENCRYPTION_FAILED = new ErrorCode
    {
        Code = "DATA_ENCRYPTION_FAILED",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_DATA_ENCRYPTION_FAILED",
        Type = "Encryption"
    };

    public readonly ErrorCode DATA_DECRYPTION_FAILED = new ErrorCode
    {
        Code = "DATA_DECRYPTION_FAILED",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_DATA_DECRYPTION_FAILED",
        Type = "Encryption"
    };

    public readonly ErrorCode INVALID_OPERATION = new ErrorCode
    {
        Code = "INVALID_OPERATION",
        Message = "OBROVIK_PROVIDER_ENCRYPTION_INVALID_OPERATION",
        Type = "Encryption"
    };
}

public static class EncryptionErrorCodeExtension
{
    public static EncryptionErrorCodes Encryption(this ErrorCodes ec) => new();
}
