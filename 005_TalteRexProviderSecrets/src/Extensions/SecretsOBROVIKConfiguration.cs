/*
 * Supplies the configuration key under which the secrets provider stores its default plugin code,
 * reached through the Secrets() extension.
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
        return new();
    }
}
