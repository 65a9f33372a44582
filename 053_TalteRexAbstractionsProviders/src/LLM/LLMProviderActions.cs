/*
 * Action names for the four LLM operations, one for each ILLMProvider method, exposed through
 * ProviderActions.LLM(). Each value is the OBROVIK_PROVIDER_LLM_ prefix followed by the operation name
 * in upper snake case.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.LLM;

namespace TalteRex.Abstractions.Providers.LLM;

public class LLMProviderActions
{
    public string Chat = "OBROVIK_PROVIDER_LLM_CHAT";
    public string Complete = "OBROVIK_PROVIDER_LLM_COMPLETE";
    public string Embed = "OBROVIK_PROVIDER_LLM_EMBED";
    public string GetModels = "OBROVIK_PROVIDER_LLM_GET_MODELS";
}

/// <summary>Extension methods for the LLM action group.</summary>
public static class LLMProviderActionsExtension
{
    /// <summary>
    /// Returns a new instance each time; its fields are plain, writable strings.
    /// </summary>
    public static LLMProviderActions LLM(this ProviderActions ev)
        => new LLMProviderActions();
}
