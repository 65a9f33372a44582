/*
 * Features that an LLM plugin or model can declare; LLMModelInfoModel and LLMModelsRequestModel
 * also use this enum.
 */
namespace TalteRex.Abstractions.Providers.LLM;

/// <summary>Capabilities a LLM plugin can declare (completion, chat, embedding, etc).</summary>
public enum LLMCapability
{
    Completion,
    Chat,
    Embedding,
    Streaming,
    ToolCalling,
    Vision
}
