/*
 * Data shapes for speech: a synthesis request, its result, a voice entry and a voice-list request.
 * Every request field is nullable, so any of them may be absent when a plugin receives the
 * request.
 */
namespace TalteRex.Abstractions.Providers.Speech;

/// <summary>
/// Request to synthesize speech from text.
/// Plugin + Voice are combined into "plugin:voice" for routing.
/// </summary>
public class SpeechSynthesizeRequestModel
{
    public string? Plugin { get; set; }
    public string? Text { get; set; }
    public string? Voice { get; set; }
    /// <summary>
    /// The format names defined in SpeechProviderConstants.Formats are "wav" and "mp3".
    /// </summary>
    public string? Format { get; set; }
    public double? Speed { get; set; }
    public string? Language { get; set; }
    public Dictionary<string, object?>? Parameters { get; set; }
}

/// <summary>Received response from a Speech plugin.</summary>
public class SpeechSynthesisResultModel
{
    /// <summary>
    /// These non-nullable members start as null through null!, so whoever builds a result must set
    /// Plugin, Voice, Audio, Format and MimeType; DurationSeconds defaults to 0.
    /// </summary>
    public string Plugin { get; set; } = null!;
    public string Voice { get; set; } = null!;
    /// <summary>
    /// Holds the whole encoded audio in memory as a single byte array.
    /// </summary>
    public byte[] Audio { get; set; } = null!;
    public string Format { get; set; } = null!;
    public string MimeType { get; set; } = null!;
    public int? SampleRate { get; set; }
    public double DurationSeconds { get; set; }
    public object? RawResult { get; set; }
}

/// <summary>A single voice exposed by a Speech plugin.</summary>
public class SpeechVoiceModel
{
    /// <summary>
    /// Unlike the result model, these strings default to empty rather than null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Plugin { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Language { get; set; }
    public string? Gender { get; set; }
    public string? PreviewUrl { get; set; }
}

/// <summary>Request to list available voices from a Speech plugin.</summary>
public class SpeechVoicesRequestModel
{
    public string? Plugin { get; set; }
    public string? Language { get; set; }
}
