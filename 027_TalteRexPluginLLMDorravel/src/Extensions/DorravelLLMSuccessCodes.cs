/*
 * Declares no members; the plugin reports success through shared TalteRex and Core codes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.LLM.Dorravel.Extensions
{
    public class DorravelLLMSuccessCodes
    {
    }
}
