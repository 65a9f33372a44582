/*
 * Calls the LLM provider, the LLM plugin and the two speech apps on a dedicated host whose model
 * and speech URLs point at the stubs/InstanceApi server. The checks pin how the provider trims
 * input and applies token caps. They also cover which requests each component refuses by error
 * code and what synthesized audio looks like. The speech-to-text actions, and text-to-speech
 * history, are refused at the host's entitlement. Expect asserts success, and ErrorCode reads the
 * code of a failed call.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TalteRex.Tests.LlmAndSpeech;

/// <summary>
/// One fixture host, with its own database and processes, is shared by all tests in this class.
/// </summary>
public class LlmAndSpeechTests(LlmAndSpeechFixture host) : IClassFixture<LlmAndSpeechFixture>
{
    private const string Llm = "OBROVIK_PROVIDER_LLM_";
    private const string Plugin = "OBROVIK_PLUGIN_LLM_DORRAVEL_";
    private const string Tts = "OBROVIK_APP_DORRAVEL_TTS_";
    private const string Stt = "OBROVIK_APP_DORRAVEL_STT_";

    [Fact]
    public async Task Chat_reaches_the_hosted_model_with_the_system_prompt_and_the_non_blank_messages()
    {
        // The first message is only whitespace; the request caps output at three tokens.
        var result = await Expect(Llm + "CHAT", new
        {
            SystemPrompt = "Answer briefly.",
            Messages = new[] { new { Role = "user", Content = " " }, new { Role = "user", Content = "Name the colours of the sea at dawn" } },
            MaxTokens = 3,
        });

        var data = result.GetProperty("Data");
        // Three tokens of output give the first three words of the non-blank message, and the cut
        // is reported as FinishReason "length".
        Assert.Equal("Name the colours", data.GetProperty("Text").GetString());
        Assert.Equal("length", data.GetProperty("FinishReason").GetString());
        // 2 + 8 matches the word counts of "Answer briefly." and of the non-blank message, so the
        // blank message adds nothing.
        Assert.Equal(2 + 8, data.GetProperty("Usage").GetProperty("PromptTokens").GetInt32());
    }

    [Fact]
    public async Task Complete_is_capped_by_the_configured_token_limit_and_an_empty_prompt_is_refused()
    {
        // No MaxTokens is given, so the configured cap of five applies. Of the seven words, "one"
        // through "five" come back.
        var result = await Expect(Llm + "COMPLETE", new { Prompt = "one two three four five six seven" });
        Assert.Equal("one two three four five", result.GetProperty("Data").GetProperty("Text").GetString());
        Assert.Equal(LlmAndSpeechFixture.MaxTokens, result.GetProperty("Data").GetProperty("Usage").GetProperty("CompletionTokens").GetInt32());

        // A prompt of only whitespace is refused as empty.
        Assert.Equal("PROMPT_IS_EMPTY", ErrorCode(await host.RunAsRoot(Llm + "COMPLETE", new { Prompt = "  " })));
    }

    [Fact]
    public async Task The_provider_refuses_unknown_plugins_unserved_capabilities_and_empty_conversations()
    {
        Assert.Equal("PLUGIN_NOT_FOUND", ErrorCode(await host.RunAsRoot(Llm + "CHAT",
            new { Plugin = "OBROVIK_PLUGIN_LLM_NONE", Messages = new[] { new { Role = "user", Content = "Hi" } } })));
        // The installed plugin does not serve embeddings.
        Assert.Equal("CAPABILITY_NOT_SUPPORTED", ErrorCode(await host.RunAsRoot(Llm + "EMBED", new { Input = new[] { "text" } })));
        // When every message is blank, nothing is left after blank ones are dropped, so the
        // conversation is refused.
        Assert.Equal("MESSAGES_CANNOT_BE_EMPTY", ErrorCode(await host.RunAsRoot(Llm + "CHAT",
            new { Messages = new[] { new { Role = "user", Content = "   " } } })));
    }

    [Fact]
    public async Task Models_are_listed_from_the_plugins_that_publish_them()
    {
        var result = await Expect(Llm + "GET_MODELS", new { });
        Assert.Equal("MODELS_LOADED", result.GetProperty("SuccessCode").GetString());
        // The call succeeds with an empty list; naming an unknown plugin instead is refused.
        Assert.Empty(result.GetProperty("Data").EnumerateArray());
        Assert.Equal("PLUGIN_NOT_FOUND", ErrorCode(await host.RunAsRoot(Llm + "GET_MODELS", new { Plugin = "OBROVIK_PLUGIN_LLM_NONE" })));
    }

    [Fact]
    public async Task Ai_limits_are_written_and_read_and_a_scoped_token_is_issued_to_the_caller()
    {
        var organizationId = Guid.NewGuid();
        // A random organization id keeps this limit apart from any other row.
        await Expect(Plugin + "SET_AI_LIMIT", new { OrganizationId = organizationId, MonthlyCredits = 500 });
        var limits = await Expect(Plugin + "GET_AI_LIMITS", new { });
        Assert.Contains(limits.GetProperty("Data").EnumerateArray(), limit =>
            limit.GetProperty("OrganizationId").GetGuid() == organizationId && limit.GetProperty("MonthlyCredits").GetInt64() == 500);
        // Without an OrganizationId, setting a limit fails with REQUEST_FAILED.
        Assert.Equal("REQUEST_FAILED", ErrorCode(await host.RunAsRoot(Plugin + "SET_AI_LIMIT", new { MonthlyCredits = 5 })));

        // The token is issued for the caller and names the llm service.
        var token = await Expect(Plugin + "GET_SCOPED_TOKEN", new { });
        Assert.Equal("llm", token.GetProperty("Data").GetProperty("Service").GetString());
        Assert.False(string.IsNullOrEmpty(token.GetProperty("Data").GetProperty("Token").GetString()));
    }

    [Fact]
    public async Task A_sentence_is_synthesized_to_wav_audio_without_history_below_the_advanced_tier()
    {
        // The surrounding spaces are given on purpose, and the bare file name "fox" gets a .wav
        // extension.
        var data = (await Expect(Tts + "SYNTHESIZE_SPEECH", new { Text = "  The quick brown fox jumps over the lazy dog.  ", FileName = "fox" })).GetProperty("Data");

        byte[] wav = Convert.FromBase64String(data.GetProperty("ContentBase64").GetString());
        // A WAV file begins with "RIFF" at offset 0 and has "WAVE" at offset 8.
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal("WAVE", Encoding.ASCII.GetString(wav, 8, 4));
        // More than 10,000 bytes means actual audio samples, well beyond a header.
        Assert.True(wav.Length > 10_000, $"{wav.Length} bytes");
        Assert.Equal("fox.wav", data.GetProperty("FileName").GetString());
        // With no VoiceUrl given, the response reports "alba".
        Assert.Equal("alba", data.GetProperty("VoiceUrl").GetString());
        // History is not saved at this host's tier.
        Assert.False(data.GetProperty("SavedToHistory").GetBoolean());
    }

    [Fact]
    public async Task Synthesis_refuses_an_empty_text_and_an_unknown_voice()
    {
        Assert.Equal("OBROVIK_APP_DORRAVEL_TTS_TEXT_IS_REQUIRED", ErrorCode(await host.RunAsRoot(Tts + "SYNTHESIZE_SPEECH", new { Text = "   " })));
        Assert.Equal("OBROVIK_APP_DORRAVEL_TTS_INVALID_VOICE", ErrorCode(await host.RunAsRoot(Tts + "SYNTHESIZE_SPEECH", new { Text = "Hello", VoiceUrl = "robot" })));
    }

    [Fact]
    public async Task Synthesis_history_is_refused_without_the_advanced_tier()
    {
        // One id object serves each action that needs an Id; the others take an empty object.
        var id = new { Id = Guid.NewGuid() };
        foreach (var (action, data) in new (string, object)[]
        {
            ("GET_SYNTHESIS_HISTORY", new { }), ("GET_SYNTHESIS_HISTORY_AUDIO", id), ("DELETE_SYNTHESIS_HISTORY", id), ("DELETE_ALL_SYNTHESIS_HISTORY", new { }),
        })
        {
            // Each history action is refused with the same entitlement code.
            Assert.Equal("ENTITLEMENT_INSUFICENT", ErrorCode(await host.RunAsRoot(Tts + action, data)));
        }
    }

    [Fact]
    public async Task Transcription_of_an_upload_or_a_stored_media_item_is_refused_without_a_speech_to_text_tier()
    {
        // Real synthesized WAV audio serves as the upload, so the refusal cannot come from bad
        // input.
        var speech = await Expect(Tts + "SYNTHESIZE_SPEECH", new { Text = "Transcribe this." });
        using var file = new ByteArrayContent(Convert.FromBase64String(speech.GetProperty("Data").GetProperty("ContentBase64").GetString()));
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        // Same three-part form shape as a media upload, naming the transcription action and the
        // spoken language.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(Stt + "TRANSCRIBE_AUDIO"), "Action" },
            { new StringContent(JsonSerializer.Serialize(new { Language = "en" })), "MetaData" },
            { file, "FormFile", "speech.wav" },
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, "core/RunFormAction") { Content = form };
        request.Headers.Add("Cookie", host.RootCookie);
        using var response = await host.Client.SendAsync(request);

        // The upload, a stored media id and the audio media listing are all refused for
        // entitlement.
        Assert.Equal("ENTITLEMENT_INSUFICENT", ErrorCode(await response.Content.ReadFromJsonAsync<JsonElement>()));
        Assert.Equal("ENTITLEMENT_INSUFICENT", ErrorCode(await host.RunAsRoot(Stt + "TRANSCRIBE_MEDIA", new { MediaId = Guid.NewGuid() })));
        Assert.Equal("ENTITLEMENT_INSUFICENT", ErrorCode(await host.RunAsRoot(Stt + "GET_AUDIO_MEDIA", new { })));
    }

    /// <summary>
    /// Asserts success and puts the whole result JSON in the failure message.
    /// </summary>
    private async Task<JsonElement> Expect(string action, object data)
    {
        var result = await host.RunAsRoot(action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        return result;
    }

    /// <summary>
    /// Reads ErrorCode from a result that is expected to fail.
    /// </summary>
    private static string ErrorCode(JsonElement result) => result.GetProperty("ErrorCode").GetString();
}
