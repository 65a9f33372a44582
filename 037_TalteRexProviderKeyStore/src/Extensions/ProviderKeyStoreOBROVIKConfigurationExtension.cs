/*
 * Supplies the configuration key under which the key store provider saves its default-plugin
 * choice, reached through a KeyStore extension method.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Key.Store.Extensions;

public class KeyStoreProviderOBROVIKConfiguration
{
    public string DefaultPlugin = "OBROVIK_PROVIDER_KEY_STORE_DEFAULT_PLUGIN";
}
public static class KeyStoreProviderOBROVIKConfigurationExtension
{
    public static KeyStoreProviderOBROVIKConfiguration KeyStore(this ProviderOBROVIKConfiguration _)
    {
        return new KeyStoreProviderOBROVIKConfiguration();
    }
}
