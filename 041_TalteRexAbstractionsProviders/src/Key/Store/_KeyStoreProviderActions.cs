/*
 * Holds the action strings for saving, reading, deleting and listing keys, handed out as a fresh
 * instance by ProviderActions.KeyStore().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Key.Store;

public class KeyStoreProviderActions
{
    /// <summary>
    /// These are plain fields, not readonly, but a change reaches only the one instance it was made
    /// on.
    /// </summary>
    public string SaveKey = "OBROVIK_PROVIDER_KEY_STORE_SAVE_KEY";
    public string GetKey = "OBROVIK_PROVIDER_KEY_STORE_GET_KEY";
    public string DeleteKey = "OBROVIK_PROVIDER_KEY_STORE_DELETE_KEY";
    public string ListKeys = "OBROVIK_PROVIDER_KEY_STORE_LIST_KEYS";
}

public static class KeyStoreProviderActionsExtension
{
    public static KeyStoreProviderActions KeyStore(this ProviderActions ev) => new();
}
