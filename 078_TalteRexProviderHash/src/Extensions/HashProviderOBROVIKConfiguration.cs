/*
 * Supplies the configuration key that holds the hash provider's default plugin choice, reached
 * through a Hash() extension on the provider configuration.
 */
using TalteRex.Abstractions.Core;


namespace TalteRex.Provider.Hash.Extensions;

public class HashProviderOBROVIKConfiguration
{
    public string DefaultPlugin = "OBROVIK_PROVIDER_HASH_DEFAULT_PLUGIN";
}

public static class HashProviderOBROVIKConfigurationExtension
{
    public static HashProviderOBROVIKConfiguration Hash(this Abstractions.Core.ProviderOBROVIKConfiguration _)
    {
        return new HashProviderOBROVIKConfiguration();
    }
}
