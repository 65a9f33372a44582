namespace TalteRex.Tests.Nexus;

/// <summary>Runs stubs/WebPush (a browser's push service) on a free local port.</summary>
public sealed class WebPushStandIn : IDisposable
{
    public HttpClient Client { get; }

    private WebPushStandIn(string url)
    {
        Client = new HttpClient { BaseAddress = new Uri(url + "/") };
    }

    public static Task<WebPushStandIn> StartAsync(string repositoryRoot) =>
        Task.FromResult(new WebPushStandIn(StandIn.Start(repositoryRoot, "WebPush", [])));

    public void Dispose() => Client.Dispose();
}
