/*
 * Two lookup keys for reaching a language model: one names the provider dependency, the other the
 * setting that holds the default.
 */
namespace TalteRex.App.MetaAds.Constants;

public static class MetaAdsLlm
{
    /// <summary>Dependency code of the core LLM provider plugin.</summary>
    public const string ProviderCode = "OBROVIK_PROVIDER_LLM";

    /// <summary>Setting holding the default LLM plugin key.</summary>
    public const string DefaultPluginKey = "OBROVIK_PROVIDER_LLM_DEFAULT_PLUGIN";
}
