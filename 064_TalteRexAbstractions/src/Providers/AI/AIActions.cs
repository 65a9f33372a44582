/*
 * Adds AI() on ProviderActions, returning a new holder whose Execute field names the AI provider's
 * execute action.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.AI
{
    public class AIProviderActions
    {
        public string Execute = "OBROVIK_PROVIDER_AI_EXECUTE";
    }

    public static class AIProviderActionsExtension
    {
        public static AIProviderActions AI(this ProviderActions ev)
        {
            return new AIProviderActions();
        }
    }
}
