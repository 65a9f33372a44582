/*
 * Adds AI() on ErrorCodes, returning a new AIErrorCodes on each call, so every caller gets its own
 * ErrorCode object; in it, Code and Message carry the same text.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.AI
{
    public class AIErrorCodes
    {
  public readonly  ErrorCode NO_API_PLUGIN_FOUND_FOR_CAPABILITY = new()
        {
            Code = "NO_API_PLUGIN_FOUND_FOR_CAPABILITY",
            Message = "NO_API_PLUGIN_FOUND_FOR_CAPABILITY",
            AdditionalErrorInformation = null,
            Type = "AI"
        };
    }

    public static class AIErrorCodesExtension
    {
        public static AIErrorCodes AI(this ErrorCodes ec)
        {
            return new AIErrorCodes();
        }
    }
}
