/*
 * Collects the crypto module's error codes, action names and success codes into three catalog
 * classes. Each catalog is reached through an extension method named Crypto on the shared
 * ErrorCodes, ProviderActions or SuccessCodes type from the Core namespace. Every call to one of
 * those extensions builds a new catalog instance, so each caller gets its own objects and callers
 * share no state. Error and success codes take both Code and Message from the field name via
 * nameof, so renaming a field changes the values that clients see.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Crypto;

#region Error codes

#if false // repeat: the build takes CryptoErrorCodes from 041_TalteRexAbstractionsProviders/src/Crypto/_CryptoErrorCodes.cs
/// <summary>
/// Error codes for the Crypto provider, containing all error codes related to crypto operations.
/// </summary>
public class CryptoErrorCodes
{
    /// <summary>
    /// Type separates input checks from failures inside an operation: it is Validation here and on
    /// KEY_NOT_FOUND and DATA_CANNOT_BE_EMPTY, and Crypto on the rest.
    /// </summary>
    public readonly ErrorCode KEY_NOT_VALID = new() { Code = nameof(KEY_NOT_VALID), Message = nameof(KEY_NOT_VALID), Type = "Validation" };
    public readonly ErrorCode KEY_CREATION_FAILED = new() { Code = nameof(KEY_CREATION_FAILED), Message = nameof(KEY_CREATION_FAILED), Type = "Crypto" };
    public readonly ErrorCode KEY_NOT_FOUND = new() { Code = nameof(KEY_NOT_FOUND), Message = nameof(KEY_NOT_FOUND), Type = "Validation" };
    public readonly ErrorCode DATA_CANNOT_BE_EMPTY = new() { Code = nameof(DATA_CANNOT_BE_EMPTY), Message = nameof(DATA_CANNOT_BE_EMPTY), Type = "Validation" };
    public readonly ErrorCode DATA_CRYPTO_FAILED = new() { Code = nameof(DATA_CRYPTO_FAILED), Message = nameof(DATA_CRYPTO_FAILED), Type = "Crypto" };
    public readonly ErrorCode DATA_DECRYPTION_FAILED = new() { Code = nameof(DATA_DECRYPTION_FAILED), Message = nameof(DATA_DECRYPTION_FAILED), Type = "Crypto" };
    public readonly ErrorCode FAILED_TO_GENERATE_HASH = new() { Code = nameof(FAILED_TO_GENERATE_HASH), Message = nameof(FAILED_TO_GENERATE_HASH), Type = "Crypto" };
    public readonly ErrorCode INVALID_HASH = new() { Code = nameof(INVALID_HASH), Message = nameof(INVALID_HASH), Type = "Crypto" };
    public readonly ErrorCode INVALID_OPERATION = new() { Code = nameof(INVALID_OPERATION), Message = nameof(INVALID_OPERATION), Type = "Crypto" };
}
#endif

#if false // repeat: the build takes CryptoErrorCodeExtension from 041_TalteRexAbstractionsProviders/src/Crypto/_CryptoErrorCodes.cs
public static class CryptoErrorCodeExtension
{
    /// <summary>
    /// Each call constructs a fresh CryptoErrorCodes, which runs every field initializer again and
    /// builds new code values.
    /// </summary>
    public static CryptoErrorCodes Crypto(this ErrorCodes ec)
    {
        return new CryptoErrorCodes();
    }
}
#endif

#endregion

#region Provider Actions

/// <summary>
/// Provider actions for the Crypto provider, containing all actions that can be performed
/// through this provider such as encryption, decryption, key rotation, and hashing.
/// </summary>
public class CryptoProviderActions
{
    /// <summary>
    /// Action names are plain non-readonly fields that share the OBROVIK_PROVIDER_CRYPTO_ prefix.
    /// Because every Crypto() call builds a new instance, assigning one of them changes only that
    /// instance.
    /// </summary>
    public string Encrypt = "OBROVIK_PROVIDER_CRYPTO_ENCRYPT";
    public string Decrypt = "OBROVIK_PROVIDER_CRYPTO_DECRYPT";
    public string RotateKey = "OBROVIK_PROVIDER_CRYPTO_ROTATE_KEY";
    public string Hash = "OBROVIK_PROVIDER_CRYPTO_HASH";
    public string Validate = "OBROVIK_PROVIDER_CRYPTO_VALIDATE";
}

public static class CryptoProviderActionsExtension
{
    public static CryptoProviderActions Crypto(this ProviderActions ev)
    {
        return new CryptoProviderActions();
    }
}

#endregion

#region Success codes

#if false // repeat: the build takes CryptoSuccessCodes from 041_TalteRexAbstractionsProviders/src/Crypto/_CryptoSuccessCodes.cs
/// <summary>
/// Success codes for the Crypto provider, containing all success codes related to crypto operations.
/// </summary>
public class CryptoSuccessCodes
{
    /// <summary>
    /// Unlike the branding codes, Message here is the bare field name, so KEY_CREATED yields Code
    /// and Message both equal to "KEY_CREATED".
    /// </summary>
    public readonly SuccessCode KEY_CREATED = new() { Code = nameof(KEY_CREATED), Message = nameof(KEY_CREATED), Type = "Crypto" };
    public readonly SuccessCode CRYPTO_KEYS_LOADED = new() { Code = nameof(CRYPTO_KEYS_LOADED), Message = nameof(CRYPTO_KEYS_LOADED), Type = "Crypto" };
    /// <summary>
    /// CRYPTO_KEYS_NOT_FOUND sits in the success catalog, so absent keys are reported as a success
    /// outcome rather than through CryptoErrorCodes.
    /// </summary>
    public readonly SuccessCode CRYPTO_KEYS_NOT_FOUND = new() { Code = nameof(CRYPTO_KEYS_NOT_FOUND), Message = nameof(CRYPTO_KEYS_NOT_FOUND), Type = "Crypto" };
    public readonly SuccessCode DATA_ENCRYPTED = new() { Code = nameof(DATA_ENCRYPTED), Message = nameof(DATA_ENCRYPTED), Type = "Crypto" };
    public readonly SuccessCode DATA_DECRYPTED = new() { Code = nameof(DATA_DECRYPTED), Message = nameof(DATA_DECRYPTED), Type = "Crypto" };
    public readonly SuccessCode GENERATE_AESRSA_KEYS = new() { Code = nameof(GENERATE_AESRSA_KEYS), Message = nameof(GENERATE_AESRSA_KEYS), Type = "Crypto" };
    public readonly SuccessCode HASH_CREATED = new() { Code = nameof(HASH_CREATED), Message = nameof(HASH_CREATED), Type = "Crypto" };
    public readonly SuccessCode HASH_VALIDATED = new() { Code = nameof(HASH_VALIDATED), Message = nameof(HASH_VALIDATED), Type = "Crypto" };
}
#endif

#if false // repeat: the build takes CryptoSuccessCodeExtension from 041_TalteRexAbstractionsProviders/src/Crypto/_CryptoSuccessCodes.cs
public static class CryptoSuccessCodeExtension
{
    public static CryptoSuccessCodes Crypto(this SuccessCodes sc)
    {
        return new CryptoSuccessCodes();
    }
}
#endif

#endregion
