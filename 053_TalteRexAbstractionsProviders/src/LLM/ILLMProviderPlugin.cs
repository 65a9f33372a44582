/*
 * Contract for LLM back-ends: a plugin reports its LLMCapability values and serves chat,
 * completion, embedding and model-listing requests, each with its own typed request model and an
 * APIResult reply.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.Abstractions.Providers.Speech;

namespace TalteRex.Abstractions.Providers.LLM;

/// <summary>
/// Interface for backend dotnet plugins that want to implement their own LLM provider logic.
/// </summary>
public interface ILLMProviderPlugin
{
    IEnumerable<LLMCapability> GetCapabilities();
    Task<APIResult> Chat(LLMChatRequestModel request);
    Task<APIResult> Complete(LLMCompletionRequestModel request);
    Task<APIResult> Embed(LLMEmbeddingRequestModel request);
    Task<APIResult> GetModels(LLMModelsRequestModel request);
}
