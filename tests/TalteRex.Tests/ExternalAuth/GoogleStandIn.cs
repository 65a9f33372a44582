using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Web;

namespace TalteRex.Tests.ExternalAuth;

/// <summary>
/// Starts the Google sign-in stand-in (stubs/GoogleSignIn, built with the solution) on a free
/// localhost port and answers the host setting that points the Google plugin at it.
/// </summary>
public static class GoogleStandIn
{
    private static readonly List<Process> Processes = [];

    public static Dictionary<string, string> Start(string repositoryRoot)
    {
        int port = FreePort();
        string dll = Directory.GetFiles(Path.Combine(repositoryRoot, "stubs", "GoogleSignIn", "bin"), "GoogleSignIn.dll", SearchOption.AllDirectories).First();
        var start = new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"]) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["GOOGLE_STUB_CLIENT_SECRET"] = HostFixture.SetupConfigs["OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_CLIENT_SECRET"].ToString();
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

        return new Dictionary<string, string> { ["OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_BASE_URL"] = $"http://127.0.0.1:{port}" };
    }

    public static void Stop()
    {
        foreach (var process in Processes.Where(p => !p.HasExited))
        {
            process.Kill(entireProcessTree: true);
        }
    }

    /// <summary>Opens the consent URL as the given Google account and answers the code and state it redirects with.</summary>
    public static async Task<(string Code, string State)> Consent(string consentUrl, string email)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await client.GetAsync(consentUrl + "&login_hint=" + Uri.EscapeDataString(email));
        var query = HttpUtility.ParseQueryString(response.Headers.Location?.Query ?? "");
        return (query["code"], query["state"]);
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
