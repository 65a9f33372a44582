/*
 * Extends PluginOBROVIKConfiguration with DorravelLLM(), giving the max-tokens key that
 * SaveConfiguration writes and ResolveMaxTokens reads.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.LLM.Dorravel.Extensions
{
    public static class DorravelLLMPluginOBROVIKConfigurationExtension
    {
        public static DorravelLLMPluginOBROVIKConfiguration DorravelLLM(this PluginOBROVIKConfiguration ev)
        {
            return new DorravelLLMPluginOBROVIKConfiguration();
        }
    }
}
