using System.Text.Json;

namespace TalteRex.Tests.Productivity;

/// <summary>Meridian with the LLM provider and its Dorravel plugin, whose service is the stand-in.</summary>
public sealed class MeridianLlmFixture : InstanceApiHostFixture
{
    protected override string DatabaseName => "talterex_tests_meridian";

    protected override string[] Components =>
        ["apps/OBROVIK_APP_MERIDIAN", "providers/OBROVIK_PROVIDER_LLM", "plugins/OBROVIK_PLUGIN_LLM_DORRAVEL"];

    protected override Dictionary<string, string> HostEnvironment(string stubUrl) =>
        new() { ["OBROVIK_PLUGIN_LLM_DORRAVEL_API_URL"] = stubUrl };
}

public class MeridianLlmTests(MeridianLlmFixture host) : IClassFixture<MeridianLlmFixture>
{
    [Fact]
    public async Task The_briefing_is_written_by_the_model_and_kept_for_the_day()
    {
        // The stand-in answers with the prompt itself, so the reply's object is the one in the overdue item's title.
        Func<string, object, Task<JsonElement>> run = host.RunAsRoot;
        string item = await MeridianTests.Save(run, new { Kind = "reminder", Title = "{\"Summary\":\"Pay the rent first.\"}", DueAt = "2020-01-01T09:00:00Z" });

        var briefing = await MeridianTests.Run(run, "GET_BRIEFING", new { });
        Assert.Equal("ai", briefing.GetProperty("Source").GetString());
        Assert.Equal("Pay the rent first.", briefing.GetProperty("Summary").GetString());
        Assert.Equal(item, briefing.GetProperty("Focus").GetProperty("Id").GetString());

        var again = await MeridianTests.Run(run, "GET_BRIEFING", new { });
        Assert.Equal(briefing.GetProperty("GeneratedAt").GetString(), again.GetProperty("GeneratedAt").GetString());
    }
}
