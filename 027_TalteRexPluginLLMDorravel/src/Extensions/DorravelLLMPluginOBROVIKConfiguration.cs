/*
 * Holds the configuration key under which the max-token limit is stored.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.LLM.Dorravel.Extensions
{
    public class DorravelLLMPluginOBROVIKConfiguration
    {
        public string MaxTokens = "OBROVIK_PLUGIN_LLM_DORRAVEL_MAX_TOKENS";
    }
}
