/*
 * Host-facing LLM operations, each taking an untyped request; ILLMProviderPlugin holds the typed
 * versions, and LLMProviderActions names one action for each method.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.Abstractions.Providers.Speech;

namespace TalteRex.Abstractions.Providers.LLM;

/// <summary>Interface defining standard LLM operations.</summary>
public interface ILLMProvider
{
    Task<APIResult> Chat(object obj);
    Task<APIResult> Complete(object obj);
    Task<APIResult> Embed(object obj);
    Task<APIResult> GetModels(object obj);
}
