/*
 * Supplies the configuration key under which the encryption provider stores its default plugin
 * code.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Encryption.Extensions;

public class EncryptionProviderOBROVIKConfiguration
{
	public string DefaultPlugin = "OBROVIK_PROVIDER_ENCRYPTION_DEFAULT_PLUGIN";
}

public static class EncryptionProviderOBROVIKConfigurationExtension
{
	public static EncryptionProviderOBROVIKConfiguration Encryption(this ProviderOBROVIKConfiguration _) => new();
}
