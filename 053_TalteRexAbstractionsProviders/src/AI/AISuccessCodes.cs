/*
 * Declares the AI success code group, reachable through SuccessCodes.AI(); the class has no
 * members, so the group exposes no codes.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.AI;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.Abstractions.Providers.Speech;

namespace TalteRex.Abstractions.Providers.AI;

public class AISuccessCodes
{
}

/// <summary>Extension methods for the AI success code group.</summary>
public static class AISuccessCodeExtension
{
    public static AISuccessCodes AI(this SuccessCodes sc)
        => new AISuccessCodes();
}
