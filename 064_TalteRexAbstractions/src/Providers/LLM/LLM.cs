/*
 * Declares language-model chat, completion, embedding and model listing; each plugin also reports
 * the LLMCapability values it supports through GetCapabilities.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.LLM;

public interface ILLMProvider
{
    Task<APIResult> Chat(object obj);
    Task<APIResult> Complete(object obj);
    Task<APIResult> Embed(object obj);
    Task<APIResult> GetModels(object obj);
}

public interface ILLMProviderPlugin
{
    IEnumerable<LLMCapability> GetCapabilities();
    Task<APIResult> Chat(LLMChatRequestModel request);
    Task<APIResult> Complete(LLMCompletionRequestModel request);
    Task<APIResult> Embed(LLMEmbeddingRequestModel request);
    Task<APIResult> GetModels(LLMModelsRequestModel request);

}

/// <summary>
/// Streaming, ToolCalling and Vision have no matching method on either interface here.
/// </summary>
public enum LLMCapability
{
    Completion,
    Chat,
    Embedding,
    Streaming,
    ToolCalling,
    Vision
}
