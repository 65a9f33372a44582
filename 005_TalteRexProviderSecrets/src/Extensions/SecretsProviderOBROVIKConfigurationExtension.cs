/*
 * Adds a Secrets() extension whose returned object's DefaultPlugin field holds the config key name
 * for the default secrets plugin.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Secrets.Extensions;

public class SecretsProviderOBROVIKConfiguration
{
    public string DefaultPlugin = "OBROVIK_PROVIDER_SECRETS_DEFAULT_PLUGIN";
}

public static class SecretsProviderOBROVIKConfigurationExtension
{
    public static SecretsProviderOBROVIKConfiguration Secrets(this ProviderOBROVIKConfiguration _)
    {
        return new SecretsProviderOBROVIKConfiguration();
    }
}
