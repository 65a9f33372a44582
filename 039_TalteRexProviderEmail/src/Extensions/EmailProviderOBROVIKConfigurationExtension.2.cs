/*
 * Adds Email() to the provider configuration chain, returning a new object that holds the
 * configuration key naming the default email plugin.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Email.Extensions;

public class EmailProviderOBROVIKConfiguration
{
    public string EmailProviderDefaultPlugin = "OBROVIK_PROVIDER_EMAIL_DEAFULT_PLUGIN";
}

public static class EmailProviderOBROVIKConfigurationExtension
{
    public static EmailProviderOBROVIKConfiguration Email(this ProviderOBROVIKConfiguration _)
    {
        return new EmailProviderOBROVIKConfiguration();
    }
}
