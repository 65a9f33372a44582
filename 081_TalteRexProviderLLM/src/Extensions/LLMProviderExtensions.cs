/*
 * Supplies the LLM provider's configuration key names through an extension on the core provider
 * configuration.
 */
namespace TalteRex.Provider.LLM.Extensions;

public class LLMProviderOBROVIKConfiguration
{
	public LLMProviderOBROVIKConfiguration(){}
	public string LLMProviderDefaultPlugin = "OBROVIK_PROVIDER_LLM_DEFAULT_PLUGIN";
}

public static class LLMProviderOBROVIKConfigurationExtension
{
    /// <summary>
    /// Ignores its receiver and builds a fresh instance on every call.
    /// </summary>
    public static LLMProviderOBROVIKConfiguration LLM(this TalteRex.Abstractions.Core.ProviderOBROVIKConfiguration providerOBROVIKConfiguration)
    {
        return new LLMProviderOBROVIKConfiguration();
    }

}
