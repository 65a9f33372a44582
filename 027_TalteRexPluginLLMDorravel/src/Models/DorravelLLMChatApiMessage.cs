namespace TalteRex.Plugin.LLM.Dorravel.Models
{
    /// <summary>Chat message format the licensing LLM endpoint expects.</summary>
    public class DorravelLLMChatApiMessage
    {
        public string? Role { get; set; }
        public string? Content { get; set; }
    }
}
