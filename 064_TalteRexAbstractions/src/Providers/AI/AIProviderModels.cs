/*
 * Request and response shapes for AI calls: a request names an AICapability and may carry a
 * prompt, a system prompt, a chat history, an input stream or free-form parameters, while a
 * response can hold text, a binary stream or a raw object.
 */
using TalteRex.Abstractions.Core;
using System.Collections.Generic;
using System.IO;

namespace TalteRex.Abstractions.Providers.AI
{
    public class AIRequestModel
    {
        public AICapability Capability { get; set; }
        public string? Prompt { get; set; }
        public string? SystemPrompt { get; set; }
        public List<AIChatMessageModel>? Messages { get; set; }
        public Stream? InputStream { get; set; }
        public Dictionary<string, object?>? Parameters { get; set; }
    }

    public class AIResponseModel
    {
        public string? TextResult { get; set; }

        public Stream? BinaryResult { get; set; }

        public object? RawResult { get; set; }
    }

    public class AIChatMessageModel
    {
        public string? Role { get; set; }
        public string? Content { get; set; }
    }

    
}
