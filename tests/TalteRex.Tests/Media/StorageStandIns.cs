using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TalteRex.Tests.Media;

/// <summary>
/// Starts the Bunny storage stand-in (stubs/BunnyStorage, built with the solution) on a free
/// localhost port and gives the host the settings that point the Bunny object storage plugin at it.
/// </summary>
public static class StorageStandIns
{
    private static readonly List<Process> Processes = [];

    public static Dictionary<string, string> Start(string repositoryRoot)
    {
        int port = FreePort();
        string dll = Directory.GetFiles(Path.Combine(repositoryRoot, "stubs", "BunnyStorage", "bin"), "BunnyStorage.dll", SearchOption.AllDirectories).First();
        var start = new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"]) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["BUNNY_STUB_ACCESS_KEY"] = "test-access-key";
        start.Environment["BUNNY_STUB_TOKEN_KEY"] = "test-token-key";
        start.Environment["BUNNY_STUB_ROOT"] = Path.Combine(Path.GetTempPath(), "talterex-tests-bunny-" + Guid.NewGuid().ToString("N"));
        Processes.Add(Process.Start(start)!);
        WaitForPort(port);

        return new Dictionary<string, string>
        {
            ["OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_ENDPOINT"] = $"http://127.0.0.1:{port}",
            ["OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_STORAGE_ZONE"] = "test-zone",
            ["OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_ACCESS_KEY"] = "test-access-key",
            ["OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_PULL_ZONE_URL"] = $"http://127.0.0.1:{port}/cdn/test-zone",
            ["OBROVIK_PLUGIN_OBJECT_STORAGE_BUNNY_TOKEN_KEY"] = "test-token-key",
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

    private static void WaitForPort(int port)
    {
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(200))
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException)
            {
            }
        }
    }
}
