/*
 * Defines the JSON body that PostChat serializes with default options, so property names go out in
 * PascalCase and null optional fields are left out of the body.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Plugin.LLM.Dorravel.Models
{
    /// <summary>Body POSTed to the licensing /api/llm/chat endpoint.</summary>
    public class DorravelLLMChatApiRequest
    {
        /// <summary>
        /// Starts empty; Chat and Complete always replace it with the list they build.
        /// </summary>
        public List<DorravelLLMChatApiMessage> Messages { get; set; } = new();
        /// <summary>
        /// Always written, even when zero; ResolveMaxTokens always supplies a positive value.
        /// </summary>
        public int MaxTokens { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Model { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Temperature { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? TopP { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? StopSequences { get; set; }
    }
}
