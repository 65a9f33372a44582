/*
 * Lists the message keys for key store operations, reached as ev.KeyStore() on ProviderActions,
 * which returns a fresh holder on each call.
 */
namespace TalteRex.Abstractions.Providers.Key.Store;

using TalteRex.Abstractions.Core;

public class KeyStoreProviderActions
{
    public string SaveKey = "OBROVIK_PROVIDER_KEY_STORE_SAVE_KEY";
    public string GetKey = "OBROVIK_PROVIDER_KEY_STORE_GET_KEY";
    public string DeleteKey = "OBROVIK_PROVIDER_KEY_STORE_DELETE_KEY";
    public string ListKeys = "OBROVIK_PROVIDER_KEY_STORE_LIST_KEYS";
}
    
public static class KeyStoreProviderActionsExtension
{
    public static KeyStoreProviderActions KeyStore(this ProviderActions ev)
    {
        return new KeyStoreProviderActions();
    }
}
