/*
 * Each of the five members takes one untyped request object and resolves asynchronously to an
 * APIResult, so the implementer sets each request's shape.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Dorravel.Tts.Interfaces;

/// <summary>The text-to-speech app's actions.</summary>
public interface ITtsApp
{
    Task<APIResult> SynthesizeSpeech(object obj);
    Task<APIResult> GetSynthesisHistory(object obj);
    Task<APIResult> GetSynthesisHistoryAudio(object obj);
    Task<APIResult> DeleteSynthesisHistory(object obj);
    Task<APIResult> DeleteAllSynthesisHistory(object obj);
}
