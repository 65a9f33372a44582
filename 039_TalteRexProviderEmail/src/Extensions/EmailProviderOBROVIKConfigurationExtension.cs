/*
 * Adds an Email() extension on ProviderOBROVIKConfiguration that returns an object carrying the
 * default-plugin setting key.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Email.Extensions;

public class EmailProviderOBROVIKConfiguration
{
    public string EmailProviderDefaultPlugin = "OBROVIK_PROVIDER_EMAIL_DEFAULT_PLUGIN";
}


public static class EmailProviderOBROVIKConfigurationExtension
{
    public static EmailProviderOBROVIKConfiguration Email(
        this ProviderOBROVIKConfiguration ev
    )
    {
        // Each call builds a fresh instance, and the receiver is not read.
        return new EmailProviderOBROVIKConfiguration();
    }
}
