/*
 * Adds a DorravelLLM() accessor on SuccessCodes that returns a new instance of this plugin's
 * success codes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.LLM.Dorravel.Extensions
{
    public static class DorravelLLMSuccessCodeExtension
    {
        public static DorravelLLMSuccessCodes DorravelLLM(this SuccessCodes sc)
        {
            return new DorravelLLMSuccessCodes();
        }
    }
}
