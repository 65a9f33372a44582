/*
 * Defines the key store's failure codes, each pairing a short Code with a provider-prefixed
 * message key and the KeyStore type, reached through ErrorCodes.KeyStore().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Key.Store;

public class KeyStoreErrorCodes
{
    public readonly ErrorCode KEY_NOT_FOUND = new ErrorCode
    {
        Code = "KEY_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_KEY_STORE_KEY_NOT_FOUND",
        Type = "KeyStore"
    };

    public readonly ErrorCode CANNOT_DELETE_KEY = new ErrorCode
    {
        Code = "CANNOT_DELETE_KEY",
        Message = "OBROVIK_PROVIDER_KEY_STORE_CANNOT_DELETE_KEY",
        Type = "KeyStore"
    };

    public readonly ErrorCode CANNOT_SAVE_KEY = new ErrorCode
    {
        Code = "CANNOT_SAVE_KEY",
        Message = "OBROVIK_PROVIDER_KEY_STORE_CANNOT_SAVE_KEY",
        Type = "KeyStore"
    };
}

public static class KeyStoreErrorCodeExtension
{
    /// <summary>
    /// Builds a new instance on every call, so callers never share these ErrorCode objects.
    /// </summary>
    public static KeyStoreErrorCodes KeyStore(this ErrorCodes ec) => new();
}
