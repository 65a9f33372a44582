/*
 * Request and response shapes for the general AI path. A request names a capability and may carry
 * text, chat messages, a stream or extra parameters; a response returns text, a stream or the raw
 * back-end result.
 */
namespace TalteRex.Abstractions.Providers.AI;

/// <summary>
/// A chat message as exchanged with the AI provider.
/// </summary>
public class AIChatMessageModel
{
    public string? Role { get; set; }
    public string? Content { get; set; }
}

/// <summary>
/// Request to an AI plugin.
/// </summary>
public class AIRequestModel
{
    /// <summary>
    /// Not nullable: if it is never set it holds TextGeneration, the enum's zero value.
    /// </summary>
    public AICapability Capability { get; set; }
    public string? Prompt { get; set; }
    public string? SystemPrompt { get; set; }
    public List<AIChatMessageModel>? Messages { get; set; }
    public Stream? InputStream { get; set; }
    public Dictionary<string, object?>? Parameters { get; set; }
}

/// <summary>
/// Response from an AI plugin.
/// </summary>
public class AIResponseModel
{
    public string? TextResult { get; set; }
    public Stream? BinaryResult { get; set; }
    public object? RawResult { get; set; }
}
