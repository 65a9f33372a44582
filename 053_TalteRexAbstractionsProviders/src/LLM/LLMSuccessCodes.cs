/*
 * Success codes for the four LLM operations, one for each ILLMProvider method, reached through
 * SuccessCodes.LLM(). Each message key is OBROVIK_PROVIDER_LLM_ followed by the Code, and Type is
 * "LLM".
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.Abstractions.Providers.Speech;

namespace TalteRex.Abstractions.Providers.LLM;
public class LLMSuccessCodes
{
    public readonly SuccessCode CHAT_COMPLETED          = new SuccessCode() { Code = "CHAT_COMPLETED",          Message = "OBROVIK_PROVIDER_LLM_CHAT_COMPLETED", Type = "LLM" };
    public readonly SuccessCode COMPLETION_GENERATED    = new SuccessCode() { Code = "COMPLETION_GENERATED",    Message = "OBROVIK_PROVIDER_LLM_COMPLETION_GENERATED", Type = "LLM" };
    public readonly SuccessCode EMBEDDINGS_CREATED      = new SuccessCode() { Code = "EMBEDDINGS_CREATED",      Message = "OBROVIK_PROVIDER_LLM_EMBEDDINGS_CREATED", Type = "LLM" };
    public readonly SuccessCode MODELS_LOADED           = new SuccessCode() { Code = "MODELS_LOADED",           Message = "OBROVIK_PROVIDER_LLM_MODELS_LOADED", Type = "LLM" };
}

/// <summary>Extension methods for the LLM success code group.</summary>
public static class LLMSuccessCodeExtension
{
    /// <summary>
    /// Constructs a new LLMSuccessCodes on each call, which builds all four SuccessCode objects
    /// again; the receiver is not used.
    /// </summary>
    public static LLMSuccessCodes LLM(this SuccessCodes sc)
        => new LLMSuccessCodes();
}
