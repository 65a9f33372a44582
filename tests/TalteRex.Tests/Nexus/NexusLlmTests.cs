/*
 * Runs the Nexus app against an LLM plugin whose API URL is pointed at a local test endpoint that
 * replies with the prompt it received, so each LLM result can be checked for the message text it
 * was built from. The fixture supplies its own database name, the three components to load and the
 * plugin's URL setting, and the test class shares one host through IClassFixture.
 */
using System.Text.Json;

namespace TalteRex.Tests.Nexus;

/// <summary>
/// Nexus with the LLM provider and its Dorravel plugin, which reaches the instance API stand-in
/// (its chat answers with the prompt it was given).
/// </summary>
public sealed class NexusLlmFixture : InstanceApiHostFixture
{
    /// <summary>
    /// A database of its own for this fixture's host.
    /// </summary>
    protected override string DatabaseName => "talterex_tests_nexus_llm";

    protected override string[] Components =>
        ["apps/OBROVIK_APP_NEXUS", "providers/OBROVIK_PROVIDER_LLM", "plugins/OBROVIK_PLUGIN_LLM_DORRAVEL"];

    /// <summary>
    /// stubUrl is passed in by the base fixture, and the plugin's API URL setting is set to it.
    /// </summary>
    protected override Dictionary<string, string> HostEnvironment(string stubUrl) =>
        new() { ["OBROVIK_PLUGIN_LLM_DORRAVEL_API_URL"] = stubUrl };
}

public class NexusLlmTests(NexusLlmFixture host) : IClassFixture<NexusLlmFixture>
{
    /// <summary>
    /// Prefixes the app's action names, so Run("SEND_MESSAGE", ...) calls
    /// OBROVIK_APP_NEXUS_SEND_MESSAGE as root.
    /// </summary>
    private Task<JsonElement> Run(string action, object data) => host.RunAsRoot("OBROVIK_APP_NEXUS_" + action, data);

    /// <summary>
    /// Fails with the raw response unless Success is true, then returns Data.
    /// </summary>
    private static JsonElement Data(JsonElement result)
    {
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        return result.GetProperty("Data");
    }

    [Fact]
    public async Task Conversations_are_summarized_translated_and_asked_through_the_LLM()
    {
        // The workspace is expected to hold exactly one channel; Single fails otherwise.
        string channel = Data(await Run("GET_CHANNELS", new { })).EnumerateArray().Single().GetProperty("Id").GetString();
        // CheckOnly asks only whether summarizing is available.
        Assert.True(Data(await Run("SUMMARIZE_CONVERSATION", new { ChannelId = channel, CheckOnly = true })).GetProperty("Available").GetBoolean());
        string first = Data(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "We ship on Friday" })).GetProperty("Id").GetString();

        // A single message is not summarized.
        var single = Data(await Run("SUMMARIZE_CONVERSATION", new { ChannelId = channel, ParentId = first }));
        Assert.Equal(1, single.GetProperty("MessageCount").GetInt32());
        Assert.Equal(JsonValueKind.Null, single.GetProperty("Summary").ValueKind);

        Data(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "QA signs off Thursday" }));
        // The today range picks up both messages sent in this test, and since the reply repeats
        // the prompt, both bodies appear in the summary.
        var summary = Data(await Run("SUMMARIZE_CONVERSATION", new { ChannelId = channel, Range = "today" }));
        Assert.Equal(2, summary.GetProperty("MessageCount").GetInt32());
        Assert.Contains("We ship on Friday", summary.GetProperty("Summary").GetString());
        Assert.Contains("QA signs off Thursday", summary.GetProperty("Summary").GetString());

        // The requested language and the message text both go into the prompt, so both show up in
        // the result.
        var translation = Data(await Run("TRANSLATE_MESSAGE", new { MessageId = first, Language = "German" }));
        Assert.Equal("German", translation.GetProperty("Language").GetString());
        Assert.Contains("German", translation.GetProperty("Summary").GetString());
        Assert.Contains("We ship on Friday", translation.GetProperty("Summary").GetString());

        // The answer carries the Friday message text, so that message was part of the prompt.
        var answer = Data(await Run("ASK_NEXUS", new { Question = "When do we ship?" }));
        Assert.Contains("We ship on Friday", answer.GetProperty("Answer").GetString());
        // The first cited source is the Friday message, matched by its id.
        Assert.Equal(first, answer.GetProperty("Sources")[0].GetProperty("Message").GetProperty("Id").GetString());
    }
}
