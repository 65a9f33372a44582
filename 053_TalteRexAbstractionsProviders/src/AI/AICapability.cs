/*
 * Kinds of AI work a plugin can offer; AIRequestModel.Capability selects one of them for each
 * request.
 */
namespace TalteRex.Abstractions.Providers.AI;

public enum AICapability
{
    TextGeneration,
    ChatCompletion,
    TextEmbedding,
    ImageGeneration,
    ImageEditing,
    ImageVariation,
    TextToSpeech,
    SpeechToText,
    AudioGeneration,
    VideoGeneration,
    VideoEditing,
    VisionAnalysis,
    AudioAnalysis,
    VideoAnalysis,
}
