/*
 * Request shapes: synthesis takes nullable text, voice URL and file name; history lookups and
 * deletions take one Guid.
 */
namespace TalteRex.App.Dorravel.Tts.Models;

public class SynthesizeSpeechRequestModel
{
    public string? Text { get; set; }
    public string? VoiceUrl { get; set; }
    public string? FileName { get; set; }
}

public class GetSynthesisHistoryAudioRequestModel
{
    public Guid Id { get; set; }
}

public class DeleteSynthesisHistoryRequestModel
{
    public Guid Id { get; set; }
}
