using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TalteRex.Tests.Nexus;

/// <summary>Runs stubs/WebPush (a browser's push service) on a free local port for one test.</summary>
public sealed class WebPushStandIn : IDisposable
{
    private readonly Process _process;

    public HttpClient Client { get; }

    private WebPushStandIn(Process process, int port)
    {
        _process = process;
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
    }

    public static async Task<WebPushStandIn> StartAsync(string repositoryRoot)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string dll = Directory.GetFiles(Path.Combine(repositoryRoot, "stubs", "WebPush", "bin"), "WebPush.dll", SearchOption.AllDirectories).First();
        var process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(200))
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
        return new WebPushStandIn(process, port);
    }

    public void Dispose()
    {
        Client.Dispose();
        _process.Kill(entireProcessTree: true);
    }
}
