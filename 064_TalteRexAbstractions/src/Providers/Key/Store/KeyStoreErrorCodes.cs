/*
 * Defines the key store's error codes, each pairing a short code with a message key and the
 * KeyStore type; the extension exposes them as ec.KeyStore() on ErrorCodes.
 */
namespace TalteRex.Abstractions.Providers.Key.Store;

using TalteRex.Abstractions.Core;

public class KeyStoreErrorCodes
{
    public readonly ErrorCode KEY_NOT_FOUND = new(){
        Code = "KEY_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_KEY_STORE_KEY_NOT_FOUND",
        Type = "KeyStore"
    };

    public readonly ErrorCode CANNOT_DELETE_KEY = new(){
        Code = "CANNOT_DELETE_KEY",
        Message = "OBROVIK_PROVIDER_KEY_STORE_CANNOT_DELETE_KEY",
        Type = "KeyStore"
    };

    public readonly ErrorCode CANNOT_SAVE_KEY = new(){
        Code = "CANNOT_SAVE_KEY",
        Message = "OBROVIK_PROVIDER_KEY_STORE_CANNOT_SAVE_KEY",
        Type = "KeyStore"
    };
}
    
public static class KeyStoreErrorCodeExtension
{
    /// <summary>
    /// Returns a new holder on each call, so every ErrorCode object is freshly constructed.
    /// </summary>
    public static KeyStoreErrorCodes KeyStore(this ErrorCodes ec)
    {
        return new KeyStoreErrorCodes();
    }
}
