/*
 * Error codes for the LLM provider, obtained through ErrorCodes.LLM(), which constructs a new
 * LLMErrorCodes with all six codes on each call. Every message key is OBROVIK_PROVIDER_LLM_ followed
 * by the Code, and Type is "LLM".
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.LLM;

public class LLMErrorCodes
{
    /// <summary>
    /// PLUGIN_NOT_FOUND, CAPABILITY_NOT_SUPPORTED, INVALID_REQUEST and REQUEST_FAILED share their
    /// Code strings with SpeechErrorCodes; Message and Type distinguish the two groups.
    /// </summary>
    public readonly ErrorCode PLUGIN_NOT_FOUND = new ErrorCode() { Code = "PLUGIN_NOT_FOUND", Message = "OBROVIK_PROVIDER_LLM_PLUGIN_NOT_FOUND", Type = "LLM" };
    public readonly ErrorCode CAPABILITY_NOT_SUPPORTED = new ErrorCode() { Code = "CAPABILITY_NOT_SUPPORTED", Message = "OBROVIK_PROVIDER_LLM_CAPABILITY_NOT_SUPPORTED", Type = "LLM" };
    public readonly ErrorCode INVALID_REQUEST = new ErrorCode() { Code = "INVALID_REQUEST", Message = "OBROVIK_PROVIDER_LLM_INVALID_REQUEST", Type = "LLM" };
    public readonly ErrorCode PROMPT_IS_EMPTY = new ErrorCode() { Code = "PROMPT_IS_EMPTY", Message = "OBROVIK_PROVIDER_LLM_PROMPT_IS_EMPTY", Type = "LLM" };
    public readonly ErrorCode INPUT_IS_EMPTY = new ErrorCode() { Code = "INPUT_IS_EMPTY", Message = "OBROVIK_PROVIDER_LLM_INPUT_IS_EMPTY", Type = "LLM" };
    public readonly ErrorCode REQUEST_FAILED = new ErrorCode() { Code = "REQUEST_FAILED", Message = "OBROVIK_PROVIDER_LLM_REQUEST_FAILED", Type = "LLM" };
}

/// <summary>Extension methods for the LLM error code group.</summary>
public static class LLMErrorCodeExtension
{
    public static LLMErrorCodes LLM(this ErrorCodes ec)
        => new LLMErrorCodes();
}
