/*
 * Names the single AI action and exposes it through ProviderActions.AI(); the action matches
 * IAIProvider.Execute.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.AI;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.Abstractions.Providers.Speech;

namespace TalteRex.Abstractions.Providers.AI;

public class AIProviderActions
{
    // AI
    public string Execute = "OBROVIK_PROVIDER_AI_EXECUTE";
}

/// <summary>Extension methods for the AI action group.</summary>
public static class AIProviderActionsExtension
{
    /// <summary>
    /// Builds a fresh AIProviderActions on each call, so assigning to its writable Execute field
    /// changes only that instance.
    /// </summary>
    public static AIProviderActions AI(this ProviderActions ev)
        => new AIProviderActions();
}
