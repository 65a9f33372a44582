using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.Ads;

[CollectionDefinition(Name)]
public class AdsCollection : ICollectionFixture<AdsFixture>
{
    public const string Name = "Ads";
}

/// <summary>
/// The host for the Ads Manager and Meta Ads apps. It runs beside the instance API stand-in, which the
/// assistant's LLM plugin, the report e-mails and the Meta Ads media storage reach, and it starts the
/// Meta Graph stand-in (stubs/MetaGraph) that both apps are pointed at by their Graph URL settings.
/// </summary>
public sealed class AdsFixture : InstanceApiHostFixture, IAsyncLifetime
{
    private Process _graph;

    public string GraphUrl { get; } = $"http://127.0.0.1:{StandIn.FreePort()}";

    protected override string DatabaseName => "talterex_tests_ads";

    protected override string[] Components =>
    [
        "providers/OBROVIK_PROVIDER_BACKGROUND_JOBS", "plugins/OBROVIK_PLUGIN_BACKGROUND_JOBS_HANGFIRE",
        "providers/OBROVIK_PROVIDER_MEDIA", "plugins/OBROVIK_PLUGIN_MEDIA_FILE",
        "providers/OBROVIK_PROVIDER_OBJECT_STORAGE", "plugins/OBROVIK_PLUGIN_OBJECT_STORAGE_DORRAVEL",
        "providers/OBROVIK_PROVIDER_LLM", "plugins/OBROVIK_PLUGIN_LLM_DORRAVEL",
        "providers/OBROVIK_PROVIDER_EMAIL", "plugins/OBROVIK_PLUGIN_EMAIL_DORRAVEL",
        "apps/OBROVIK_APP_ADS_MANAGER", "apps/OBROVIK_APP_META_ADS",
    ];

    protected override Dictionary<string, object> Configs(string stubUrl) => new(HostFixture.SetupConfigs)
    {
        ["OBROVIK_PROVIDER_EMAIL_DEFAULT_PLUGIN"] = "OBROVIK_PLUGIN_EMAIL_DORRAVEL",
        ["OBROVIK_PROVIDER_LLM_DEFAULT_PLUGIN"] = "OBROVIK_PLUGIN_LLM_DORRAVEL",
    };

    protected override Dictionary<string, string> HostEnvironment(string stubUrl) => new()
    {
        ["OBROVIK_PLUGIN_LLM_DORRAVEL_API_URL"] = stubUrl,
        ["OBROVIK_APP_ADS_MANAGER_GRAPH_URL"] = GraphUrl,
        ["OBROVIK_APP_META_ADS_GRAPH_URL"] = GraphUrl,
        ["OBROVIK_CORS_ALLOWED_ORIGINS"] = HostFixture.FrontEndOrigin,
    };

    async Task IAsyncLifetime.InitializeAsync()
    {
        string repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "TalteRex.slnx"))) repository = Path.GetDirectoryName(repository)!;
        string dll = Directory.GetFiles(Path.Combine(repository, "stubs", "MetaGraph", "bin"), "MetaGraph.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        _graph = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", GraphUrl]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        _graph.BeginOutputReadLine();
        _graph.BeginErrorReadLine();
        for (var waited = Stopwatch.StartNew(); ; await Task.Delay(300))
        {
            try
            {
                await Graph("debug_token?input_token=x");
                break;
            }
            catch (HttpRequestException) when (waited.Elapsed < TimeSpan.FromMinutes(1))
            {
            }
        }
        await InitializeAsync();
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        _graph?.Kill(entireProcessTree: true);
    }

    /// <summary>A node of the Meta Graph stand-in, as Meta holds it now.</summary>
    public async Task<JsonElement> Graph(string pathAndQuery)
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "tests");
        return JsonDocument.Parse(await client.GetStringAsync($"{GraphUrl}/v26.0/{pathAndQuery}")).RootElement.Clone();
    }

    /// <summary>One value read from the host's database with parameters.</summary>
    public async Task<object> Scalar(string sql, params (string Name, object Value)[] parameters)
    {
        var connection = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TALTEREX_TEST_CONNECTION_STRING")
            ?? "Host=localhost;Port=5432;Username=talterex;Password=talterex") { Database = DatabaseName, Pooling = false };
        await using var database = new NpgsqlConnection(connection.ConnectionString);
        await database.OpenAsync();
        await using var command = new NpgsqlCommand(sql, database);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return await command.ExecuteScalarAsync();
    }

    /// <summary>Runs an action as root and returns its Data, failing the test when it does not succeed.</summary>
    public async Task<JsonElement> Expect(string action, object data)
    {
        var result = await RunAsRoot(action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result.GetProperty("Data");
    }

    /// <summary>Runs an action as root and returns the error code it answers with.</summary>
    public async Task<string> Refusal(string action, object data)
    {
        var result = await RunAsRoot(action, data);
        Assert.False(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result.GetProperty("ErrorCode").GetString();
    }
}
