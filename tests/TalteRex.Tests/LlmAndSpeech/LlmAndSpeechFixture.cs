namespace TalteRex.Tests.LlmAndSpeech;

/// <summary>
/// The host for the LLM parts, whose plugin calls the instance API, and the speech apps: the LLM plugin
/// and the speech synthesis app pointed at the stand-in server by their URL settings.
/// </summary>
public sealed class LlmAndSpeechFixture : InstanceApiHostFixture
{
    /// <summary>The plugin's token cap when a request names none.</summary>
    public const int MaxTokens = 5;

    protected override string DatabaseName => "talterex_tests_llm_speech";

    protected override string[] Components =>
    [
        "providers/OBROVIK_PROVIDER_LLM", "plugins/OBROVIK_PLUGIN_LLM_DORRAVEL",
        "apps/OBROVIK_APP_DORRAVEL_TTS", "apps/OBROVIK_APP_DORRAVEL_STT",
    ];

    protected override Dictionary<string, object> Configs(string stubUrl) =>
        new(HostFixture.SetupConfigs) { ["OBROVIK_PLUGIN_LLM_DORRAVEL_MAX_TOKENS"] = MaxTokens.ToString() };

    protected override Dictionary<string, string> HostEnvironment(string stubUrl) => new()
    {
        ["OBROVIK_PLUGIN_LLM_DORRAVEL_API_URL"] = stubUrl,
        ["OBROVIK_APP_DORRAVEL_TTS_API_URL"] = stubUrl + "/tts",
    };
}
