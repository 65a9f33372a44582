/*
 * Defines the key store's success codes for a key found, deleted or saved, each typed KeyStore and
 * built afresh through SuccessCodes.KeyStore().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Key.Store;

public class KeyStoreSuccessCodes
{
    /// <summary>
    /// KEY_FOUND is a success code, while a missing key is reported through
    /// KeyStoreErrorCodes.KEY_NOT_FOUND.
    /// </summary>
    public readonly SuccessCode KEY_FOUND = new SuccessCode
    {
        Code = "KEY_FOUND",
        Message = "OBROVIK_PROVIDER_KEY_STORE_KEY_FOUND",
        Type = "KeyStore"
    };

    public readonly SuccessCode KEY_DELETED = new SuccessCode
    {
        Code = "KEY_DELETED",
        Message = "OBROVIK_PROVIDER_KEY_STORE_KEY_DELETED",
        Type = "KeyStore"
    };

    public readonly SuccessCode KEY_SAVED = new SuccessCode
    {
        Code = "KEY_SAVED",
        Message = "OBROVIK_PROVIDER_KEY_STORE_KEY_SAVED",
        Type = "KeyStore"
    };
}

public static class KeyStoreSuccessCodeExtension
{
    public static KeyStoreSuccessCodes KeyStore(this SuccessCodes sc) => new();
}
