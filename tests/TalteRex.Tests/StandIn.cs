using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TalteRex.Tests;

/// <summary>
/// Starts the stand-in servers under stubs/ (built with the solution) on free localhost ports;
/// the host fixture stops them when it ends.
/// </summary>
public static class StandIn
{
    private static readonly List<Process> Processes = [];

    /// <summary>Starts stubs/{name} with its own settings and answers its address once it takes connections.</summary>
    public static string Start(string repositoryRoot, string name, Dictionary<string, string> environment)
    {
        int port = FreePort();
        string dll = Directory.GetFiles(Path.Combine(repositoryRoot, "stubs", name, "bin"), name + ".dll", SearchOption.AllDirectories).First();
        var start = new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"]) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (key, value) in environment)
        {
            start.Environment[key] = value;
        }
        lock (Processes)
        {
            Processes.Add(Process.Start(start)!);
        }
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

        return $"http://127.0.0.1:{port}";
    }

    public static void StopAll()
    {
        lock (Processes)
        {
            foreach (var process in Processes.Where(p => !p.HasExited))
            {
                process.Kill(entireProcessTree: true);
            }
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
