/*
 * Plain data shapes. Two request models carry an optional language, plus either a file name or a
 * media id. The rest mirror the transcription reply, where JsonPropertyName binds the two
 * snake_case fields explicitly.
 */
using System.Text.Json.Serialization;

namespace TalteRex.App.Dorravel.Stt.Models;

/// <summary>Form data sent with an uploaded audio file.</summary>
public class TranscribeAudioRequestModel
{
    public string? Language { get; set; }
    public string? FileName { get; set; }
}

public class TranscribeMediaRequestModel
{
    /// <summary>
    /// If the request omits the id, it deserializes to Guid.Empty, so a check for a real media id
    /// has to test for that value.
    /// </summary>
    public Guid MediaId { get; set; }
    public string? Language { get; set; }
}

/// <summary>The transcription service's verbose_json reply.</summary>
public class WhisperTranscriptionResponse
{
    public string? Text { get; set; }
    public string? Language { get; set; }
    [JsonPropertyName("language_probability")]
    public double? LanguageProbability { get; set; }
    public double? Duration { get; set; }
    [JsonPropertyName("duration_after_vad")]
    public double? DurationAfterVad { get; set; }
    /// <summary>
    /// Stays null when the reply has no segments array, so callers must handle null as well as an
    /// empty list.
    /// </summary>
    public List<WhisperSegment>? Segments { get; set; }
}

public class WhisperSegment
{
    public int Id { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public string? Text { get; set; }
}

/// <summary>The service's error body.</summary>
public class WhisperErrorResponse
{
    public string? Detail { get; set; }
}
