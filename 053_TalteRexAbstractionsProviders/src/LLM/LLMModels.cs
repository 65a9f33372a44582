/*
 * Data shapes for the LLM path. Chat and completion requests share the same sampling fields,
 * embeddings have their own request and response, and model listing is described by
 * LLMModelInfoModel entries. Requests leave every field nullable, while responses mark Plugin and
 * Model with null!, so code that builds a response must fill them. Each request also carries a
 * Parameters dictionary for values that have no dedicated field.
 */
namespace TalteRex.Abstractions.Providers.LLM;

/// <summary>
/// A single message in a chat conversation.
/// Content is a string.
/// </summary>
public class LLMChatMessageModel
{
    /// <summary>system | user | assistant | tool</summary>
    public string Role { get; set; } = "user";
    public string? Content { get; set; }
    public string? Name { get; set; }
}

/// <summary>A cached or resolved model entry exposed by a LLM plugin.</summary>
public class LLMModelInfoModel
{
    /// <summary>
    /// Code identifies the model and Label is its display text; both use null!, so whoever creates
    /// the entry must set them.
    /// </summary>
    public string Code { get; set; } = null!;
    public string Label { get; set; } = null!;
    public string Plugin { get; set; } = null!;
    /// <summary>
    /// These limits are nullable, so an unknown context window or output cap stays null rather than
    /// 0.
    /// </summary>
    public int? ContextWindow { get; set; }
    public int? MaxOutputTokens { get; set; }
    public List<LLMCapability>? Capabilities { get; set; }
}

/// <summary>Response from a LLM plugin.</summary>
public class LLMResponseModel
{
    public string Plugin { get; set; } = null!;
    public string Model { get; set; } = null!;
    public string? Text { get; set; }
    public string? FinishReason { get; set; }
    public LLMUsageModel? Usage { get; set; }
    public object? RawResult { get; set; }
}

/// <summary>Chat request to a LLM plugin. Plugin is the plugin ID (eg. "openai-1"), Model is the model code.</summary>
public class LLMChatRequestModel
{
    public string? Plugin { get; set; }
    public string? Model { get; set; }
    /// <summary>
    /// The system prompt is kept apart from Messages, although a message may also carry the system
    /// role.
    /// </summary>
    public string? SystemPrompt { get; set; }
    public List<LLMChatMessageModel>? Messages { get; set; }
    public List<string>? StopSequences { get; set; }
    /// <summary>
    /// MaxTokens, Temperature and TopP are nullable, so leaving one null is distinct from sending
    /// 0.
    /// </summary>
    public int? MaxTokens { get; set; }
    public double? Temperature { get; set; }
    public double? TopP { get; set; }
    public Dictionary<string, object?>? Parameters { get; set; }
}

/// <summary>Completion request to a LLM plugin.</summary>
public class LLMCompletionRequestModel
{
    public string? Plugin { get; set; }
    public string? Model { get; set; }
    public string? SystemPrompt { get; set; }
    public string? Prompt { get; set; }
    public List<string>? StopSequences { get; set; }
    public int? MaxTokens { get; set; }
    public double? Temperature { get; set; }
    public double? TopP { get; set; }
    public Dictionary<string, object?>? Parameters { get; set; }
}

/// <summary>Embedding request to a LLM plugin.</summary>
public class LLMEmbeddingRequestModel
{
    public string? Plugin { get; set; }
    public string? Model { get; set; }
    /// <summary>
    /// Input holds one or more strings in a single request; Dimensions is optional.
    /// </summary>
    public List<string>? Input { get; set; }
    public int? Dimensions { get; set; }
    public Dictionary<string, object?>? Parameters { get; set; }
}

/// <summary>Response from a LLM plugin.</summary>
public class LLMEmbeddingResponseModel
{
    public string Plugin { get; set; } = null!;
    public string Model { get; set; } = null!;
    /// <summary>
    /// A list of vectors, each one an inner list of floats.
    /// </summary>
    public List<List<float>>? Embeddings { get; set; }
    public LLMUsageModel? Usage { get; set; }
    public object? RawResult { get; set; }
}

/// <summary>Request to list available models from a provider.</summary>
public class LLMModelsRequestModel
{
    public string? Plugin { get; set; }
    /// <summary>
    /// Nullable, so an unset capability differs from Completion, the enum's zero value.
    /// </summary>
    public LLMCapability? Capability { get; set; }
    public Dictionary<string, object?>? Parameters { get; set; }
}

/// <summary>Normalized token usage information.</summary>
public class LLMUsageModel
{
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    /// <summary>
    /// TotalTokens is a separate field and is not computed from the other two here. For 120 prompt
    /// tokens and 30 completion tokens, the total of 150 must be assigned explicitly.
    /// </summary>
    public int TotalTokens { get; set; }
}
