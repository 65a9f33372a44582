namespace TalteRex.Tests.SourceControl;

/// <summary>
/// Starts the GitHub API stand-in (stubs/GitHubApi) and gives the host the settings of the GitHub
/// source-control plugin's one account.
/// </summary>
public static class GitHubStandIn
{
    public const string Account = "octo";
    public const string WebhookSecret = "test-webhook-secret";
    private const string Token = "test-token";

    /// <summary>The stand-in's repositories: one folder per repository under Root/{account}.</summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "talterex-tests-github-" + Guid.NewGuid().ToString("N"));

    public static Dictionary<string, string> Start(string repositoryRoot) => new()
    {
        ["OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_ACCOUNT"] = Account,
        ["OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_WEBHOOK_SECRET"] = WebhookSecret,
        ["OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_TOKEN"] = Token,
        ["OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_API_URL"] = StandIn.Start(repositoryRoot, "GitHubApi",
            new() { ["GITHUB_STUB_ROOT"] = Root, ["GITHUB_STUB_TOKEN"] = Token }),
    };
}
