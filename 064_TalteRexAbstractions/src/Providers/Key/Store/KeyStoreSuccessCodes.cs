/*
 * Defines the key store's success codes for found, deleted and saved keys, each with a short code,
 * a message key and the KeyStore type.
 */
namespace TalteRex.Abstractions.Providers.Key.Store;

using TalteRex.Abstractions.Core;

public class KeyStoreSuccessCodes
{
    public readonly SuccessCode KEY_FOUND = new(){
        Code = "KEY_FOUND",
        Message = "OBROVIK_PROVIDER_KEY_STORE_KEY_FOUND",
        Type = "KeyStore"
    };
    public readonly SuccessCode KEY_DELETED = new(){
        Code = "KEY_DELETED",
        Message = "OBROVIK_PROVIDER_KEY_STORE_KEY_DELETED",
        Type = "KeyStore"
    };
    public readonly SuccessCode KEY_SAVED = new(){
        Code = "KEY_SAVED",
        Message = "OBROVIK_PROVIDER_KEY_STORE_KEY_SAVED",
        Type = "KeyStore"
    };
}
    
public static class KeyStoreSuccessCodeExtension
{
    /// <summary>
    /// Shares its name with the ErrorCodes and ProviderActions extensions; the type of the receiver
    /// decides which one is called.
    /// </summary>
    public static KeyStoreSuccessCodes KeyStore(this SuccessCodes sc)
    {
        return new KeyStoreSuccessCodes();
    }
}
