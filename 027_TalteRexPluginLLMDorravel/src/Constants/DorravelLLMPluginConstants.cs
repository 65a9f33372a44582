/*
 * Holds the chat endpoint address and the fallback token limit the plugin uses.
 */
namespace TalteRex.Plugin.LLM.Dorravel.Constants
{
    public class DorravelLLMPluginConstants
    {
        public const string ChatUrl = "https://licensing.dorravel.com/api/llm/chat";
        public const int DefaultMaxTokens = 400;
    }
}
