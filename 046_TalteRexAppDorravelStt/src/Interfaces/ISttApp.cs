/*
 * Declares three asynchronous actions, each returning an APIResult. One takes an uploaded file
 * together with its form model; the other two take an untyped request object that the
 * implementation has to deserialize.
 */
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.App.Dorravel.Stt.Models;

namespace TalteRex.App.Dorravel.Stt.Interfaces;

/// <summary>The speech-to-text app's actions.</summary>
public interface ISttApp
{
    Task<APIResult> TranscribeAudio(TranscribeAudioRequestModel request, IFormFile formFile);
    Task<APIResult> TranscribeMedia(object obj);
    Task<APIResult> GetAudioMedia(object obj);
}
