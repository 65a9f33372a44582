/*
 * Adds AI() on SuccessCodes, returning a new AISuccessCodes holder, which has no members, on each
 * call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.AI
{
    public class AISuccessCodes
    {
    }

    public static class AISuccessCodeExtension
    {
        public static AISuccessCodes AI(this SuccessCodes sc)
        {
            return new AISuccessCodes();
        }
    }
}
