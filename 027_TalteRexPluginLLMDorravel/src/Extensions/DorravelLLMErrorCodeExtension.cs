/*
 * Adds a DorravelLLM() accessor to ErrorCodes that returns a new set of plugin error codes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.LLM.Dorravel.Extensions
{
    public static class DorravelLLMErrorCodeExtension
    {
        public static DorravelLLMErrorCodes DorravelLLM(this ErrorCodes ec)
        {
            return new DorravelLLMErrorCodes();
        }
    }
}
