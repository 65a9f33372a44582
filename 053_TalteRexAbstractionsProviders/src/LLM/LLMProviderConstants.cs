/*
 * Role strings for chat messages; LLMChatMessageModel.Role defaults to the same value as
 * Roles.User.
 */
namespace TalteRex.Abstractions.Providers.LLM;

public class LLMProviderConstants
{
    public static class Roles
    {
        public const string System = "system";
        public const string User = "user";
        public const string Assistant = "assistant";
        public const string Tool = "tool";
    }
}
