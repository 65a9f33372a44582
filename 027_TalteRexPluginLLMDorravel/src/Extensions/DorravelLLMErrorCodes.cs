/*
 * Declares this plugin's error codes, each pairing a short Code with a message key prefixed by the
 * plugin code.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.LLM.Dorravel.Extensions
{
    public class DorravelLLMErrorCodes
    {
        /// <summary>
        /// Returned by Chat when no message survives filtering and no system prompt is set, before
        /// any request is sent.
        /// </summary>
        public readonly ErrorCode MESSAGES_CANNOT_BE_EMPTY = new()
        {
            Code = "MESSAGES_CANNOT_BE_EMPTY",
            Message = "OBROVIK_PLUGIN_LLM_DORRAVEL_MESSAGES_CANNOT_BE_EMPTY",
            Type = "LLM"
        };

        /// <summary>
        /// Returned by Complete when the prompt is null or blank.
        /// </summary>
        public readonly ErrorCode PROMPT_CANNOT_BE_EMPTY = new()
        {
            Code = "PROMPT_CANNOT_BE_EMPTY",
            Message = "OBROVIK_PLUGIN_LLM_DORRAVEL_PROMPT_CANNOT_BE_EMPTY",
            Type = "LLM"
        };

        /// <summary>
        /// Used by Embed and GetModels, each adding its own detail text.
        /// </summary>
        public readonly ErrorCode CAPABILITY_NOT_SUPPORTED = new()
        {
            Code = "CAPABILITY_NOT_SUPPORTED",
            Message = "OBROVIK_PLUGIN_LLM_DORRAVEL_CAPABILITY_NOT_SUPPORTED",
            Type = "LLM"
        };

        /// <summary>
        /// Covers non-success HTTP status, transport exceptions and response bodies that do not
        /// parse to an APIResult.
        /// </summary>
        public readonly ErrorCode REQUEST_FAILED = new()
        {
            Code = "REQUEST_FAILED",
            Message = "OBROVIK_PLUGIN_LLM_DORRAVEL_REQUEST_FAILED",
            Type = "LLM"
        };

        public readonly ErrorCode NOT_ENOUGH_CREDITS = new()
        {
            Code = "NOT_ENOUGH_CREDITS",
            Message = "OBROVIK_PLUGIN_LLM_DORRAVEL_NOT_ENOUGH_CREDITS",
            Type = "LLM"
        };

        public readonly ErrorCode CHARGE_FAILED = new()
        {
            Code = "CHARGE_FAILED",
            Message = "OBROVIK_PLUGIN_LLM_DORRAVEL_CHARGE_FAILED",
            Type = "LLM"
        };
    }
}
