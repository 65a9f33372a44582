using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TalteRex.Tests.SourceControl;

/// <summary>
/// Starts the GitHub API stand-in (stubs/GitHubApi, built with the solution) on a free localhost
/// port and gives the host the settings of the GitHub source-control plugin's one account.
/// </summary>
public static class GitHubStandIn
{
    public const string Account = "octo";
    public const string WebhookSecret = "test-webhook-secret";
    private const string Token = "test-token";
    private static readonly List<Process> Processes = [];

    /// <summary>The stand-in's repositories: one folder per repository under Root/{account}.</summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "talterex-tests-github-" + Guid.NewGuid().ToString("N"));

    public static Dictionary<string, string> Start(string repositoryRoot)
    {
        int port = FreePort();
        string dll = Directory.GetFiles(Path.Combine(repositoryRoot, "stubs", "GitHubApi", "bin"), "GitHubApi.dll", SearchOption.AllDirectories).First();
        var start = new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"]) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["GITHUB_STUB_ROOT"] = Root;
        start.Environment["GITHUB_STUB_TOKEN"] = Token;
        Processes.Add(Process.Start(start)!);
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(200))
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException)
            {
            }
        }

        return new Dictionary<string, string>
        {
            ["OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_ACCOUNT"] = Account,
            ["OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_WEBHOOK_SECRET"] = WebhookSecret,
            ["OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_TOKEN"] = Token,
            ["OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB_API_URL"] = $"http://127.0.0.1:{port}",
        };
    }

    public static void Stop()
    {
        foreach (var process in Processes.Where(p => !p.HasExited))
        {
            process.Kill(entireProcessTree: true);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
