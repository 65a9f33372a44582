/*
 * Holds the one AI error code, returned through ErrorCodes.AI() as a new AIErrorCodes object on
 * each call.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.AI;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.Abstractions.Providers.Speech;

namespace TalteRex.Abstractions.Providers.AI;

public class AIErrorCodes
{
    /// <summary>
    /// Here the message key is the Code string itself, without the OBROVIK_PROVIDER_ prefix that the
    /// speech and LLM groups use.
    /// </summary>
    public readonly ErrorCode NO_API_PLUGIN_FOUND_FOR_CAPABILITY = new ErrorCode() { Code = "NO_API_PLUGIN_FOUND_FOR_CAPABILITY", Message = "NO_API_PLUGIN_FOUND_FOR_CAPABILITY", Type = "AI" };
}

/// <summary>Extension methods for the AI error code group.</summary>
public static class AIErrorCodesExtension
{
    public static AIErrorCodes AI(this ErrorCodes ec)
        => new AIErrorCodes();
}
