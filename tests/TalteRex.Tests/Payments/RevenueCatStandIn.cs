using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TalteRex.Tests.Payments;

/// <summary>
/// Starts the RevenueCat stand-in (stubs/RevenueCat, built with the solution) on a free localhost
/// port and answers the host setting that points the RevenueCat plugin at it.
/// </summary>
public static class RevenueCatStandIn
{
    private static readonly List<Process> Processes = [];

    public static Dictionary<string, string> Start(string repositoryRoot)
    {
        int port = FreePort();
        string dll = Directory.GetFiles(Path.Combine(repositoryRoot, "stubs", "RevenueCat", "bin"), "RevenueCat.dll", SearchOption.AllDirectories).First();
        var start = new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"]) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["REVENUECAT_STUB_SECRET_KEY"] = HostFixture.SetupConfigs["SecretApiKey"].ToString();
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

        return new Dictionary<string, string> { ["OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_BASE_URL"] = $"http://127.0.0.1:{port}" };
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
