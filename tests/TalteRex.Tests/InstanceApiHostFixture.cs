/*
 * Starts a second, isolated TalteRex host that talks to the stubs/InstanceApi server instead of
 * the real instance API. InitializeAsync builds a temporary data root of symlinked components and
 * recreates a dedicated PostgreSQL database. It then starts the stub and the core host as child
 * processes, waits for each to answer, configures components, creates root and keeps root's
 * cookie. Subclasses supply the database name, extra components, setup values and host
 * environment. Both processes write their output into one shared log, which is attached to the
 * exception when a setup action fails. DisposeAsync kills the processes and removes the data root.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests;

/// <summary>
/// A second host for parts that reach the instance API at OBROVIK_API_BASE_URL, a host that
/// standalone mode blocks: it runs without standalone mode, with the API base at the stand-in
/// server stubs/InstanceApi (started here), the sign-in chain and the given parts only, and its
/// own database.
/// </summary>
public abstract class InstanceApiHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Core, then seven providers, then the seven plugins that back them; every host built here
    /// links these whatever the subclass adds.
    /// </summary>
    private static readonly string[] SignInChain =
    [
        "core/OBROVIK_CORE",
        .. new[] { "DATABASE", "HASH", "ENCRYPTION", "KEY_STORE", "SECRETS", "AUTHENTICATION", "AUTHORIZATION" }.Select(p => "providers/OBROVIK_PROVIDER_" + p),
        .. new[] { "DATABASE_POSTGRESQL", "HASH_SHA512", "ENCRYPTION_AESRSA", "KEY_STORE_DATABASE", "SECRETS_DATABASE", "AUTHENTICATION_IDENTITY", "AUTHORIZATION_ACCESS_MANAGER" }.Select(p => "plugins/OBROVIK_PLUGIN_" + p),
    ];

    /// <summary>
    /// Inserted unquoted into DROP and CREATE DATABASE, so it must be a plain PostgreSQL
    /// identifier; it is dropped and recreated on every start.
    /// </summary>
    protected abstract string DatabaseName { get; }

    /// <summary>The parts beside the sign-in chain, as "kind/CODE".</summary>
    protected abstract string[] Components { get; }

    /// <summary>The setup values (ConfigureComponents), given the stand-in's address.</summary>
    protected virtual Dictionary<string, object> Configs(string stubUrl) => new(HostFixture.SetupConfigs);

    /// <summary>Environment of the host beside the data root, database, address and API base.</summary>
    protected virtual Dictionary<string, string> HostEnvironment(string stubUrl) => [];

    /// <summary>
    /// Child processes started by Start. WaitAsync checks whether they are still alive, and
    /// DisposeAsync kills them.
    /// </summary>
    private readonly List<Process> _processes = [];
    /// <summary>
    /// Output lines from both processes arrive on background threads, so every access to the list
    /// is under lock (_log).
    /// </summary>
    private readonly List<string> _log = [];

    /// <summary>
    /// A fresh directory per fixture instance; it is the host's data root and also holds the stub's
    /// message folders.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "talterex-instance-api-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Where the hosted email stand-in keeps the messages it accepts.</summary>
    public string Outbox => Path.Combine(Root, "hes");

    /// <summary>
    /// Cookies are off in the handler, so each request carries the cookie only when it is added
    /// explicitly as a header.
    /// </summary>
    public HttpClient Client { get; private set; }

    /// <summary>The root user's cookie header value ("AccessToken=...").</summary>
    public string RootCookie { get; private set; }

    public async Task InitializeAsync()
    {
        string repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "TalteRex.slnx"))) repository = Path.GetDirectoryName(repository)!;
        string components = Path.Combine(repository, ".data", "components");
        foreach (string component in SignInChain.Concat(Components))
        {
            Directory.CreateDirectory(Path.Combine(Root, "components", Path.GetDirectoryName(component)!));
            // The kind folder (core, providers, plugins, apps) is created first, then the
            // component is linked into it from .data/components.
            Directory.CreateSymbolicLink(Path.Combine(Root, "components", component), Path.Combine(components, component));
        }

        // The connection string comes from TALTEREX_TEST_CONNECTION_STRING if set. The builder
        // points first at the postgres database for administration, and pooling is off so a
        // disposed connection really closes.
        var connection = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TALTEREX_TEST_CONNECTION_STRING")
            ?? "Host=localhost;Port=5432;Username=talterex;Password=talterex") { Database = "postgres", Pooling = false };
        await using (var admin = new NpgsqlConnection(connection.ConnectionString))
        {
            await admin.OpenAsync();
            // WITH (FORCE) ends sessions still attached to a previous database of the same name,
            // so the drop does not fail on leftovers.
            foreach (string sql in new[] { $"DROP DATABASE IF EXISTS {DatabaseName} WITH (FORCE)", $"CREATE DATABASE {DatabaseName}" })
            {
                await using var command = new NpgsqlCommand(sql, admin);
                await command.ExecuteNonQueryAsync();
            }
        }
        // The same builder, now naming the test database, becomes the host's platform connection
        // string.
        connection.Database = DatabaseName;

        string stubUrl = $"http://127.0.0.1:{StandIn.FreePort()}";
        // The stub keeps its email and hos data under Root, so DisposeAsync removes them along
        // with everything else.
        Start(Path.Combine(repository, "stubs", "InstanceApi"), "InstanceApi.dll", new() { ["HES_STUB_ROOT"] = Outbox, ["HOS_STUB_ROOT"] = Path.Combine(Root, "hos") }, "--urls", stubUrl);
        // Polls the stub until it answers before the host that depends on it starts.
        await WaitAsync(new HttpClient { BaseAddress = new Uri(stubUrl) }, "api/v1/hes/usage");

        // The five-minute timeout leaves room for slow actions; the port is picked free for this
        // run.
        Client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri($"http://localhost:{StandIn.FreePort()}/"), Timeout = TimeSpan.FromMinutes(5) };
        // Copies the subclass environment first; the fixed keys set afterwards override any equal
        // keys from it. Kestrel is told to listen on the client's base address without its
        // trailing slash.
        Start(Path.Combine(repository, "052_TalteRex"), "TalteRex.Core.dll", new(HostEnvironment(stubUrl))
        {
            ["OBROVIK_DATA_ROOT"] = Root,
            ["OBROVIK_API_BASE_URL"] = stubUrl,
            ["OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING"] = connection.ConnectionString,
            ["ASPNETCORE_ENVIRONMENT"] = "Production",
            ["Kestrel__Endpoints__Http__Url"] = Client.BaseAddress.ToString().TrimEnd('/'),
        });
        await WaitAsync(Client, "core/HealthCheck");

        // Components are configured before Initialize creates root. RootCookie is still null here,
        // so both calls go without a cookie.
        await ExpectAsync("OBROVIK_CORE_CONFIGURE_COMPONENTS", new { Configs = Configs(stubUrl) });
        await ExpectAsync("OBROVIK_CORE_INITIALIZE", new { Username = "root", Fullname = "Root User", Email = HostFixture.RootEmail, Password = HostFixture.RootPassword });
        using var login = await Client.PostAsJsonAsync("core/RunAction",
            new { Action = "OBROVIK_PROVIDER_AUTHENTICATION_LOGIN", Data = new { Email = HostFixture.RootEmail, Password = HostFixture.RootPassword } });
        // Keeps the name=value part of the AccessToken cookie, e.g. "AccessToken=abc; Path=/"
        // gives "AccessToken=abc". The call throws if no such cookie was set.
        RootCookie = login.Headers.GetValues("Set-Cookie").Select(v => v.Split(';')[0]).First(v => v.StartsWith("AccessToken="));
    }

    /// <summary>POST /core/RunAction as root.</summary>
    public Task<JsonElement> RunAsRoot(string action, object data) => RunAsRoot(action, data, null);

    /// <summary>POST /core/RunAction as root, with the Origin header a browser would send.</summary>
    public async Task<JsonElement> RunAsRoot(string action, object data, string origin)
    {
        // Passing new JsonSerializerOptions keeps property names as written (PascalCase) instead
        // of the web defaults JsonContent would otherwise use.
        using var request = new HttpRequestMessage(HttpMethod.Post, "core/RunAction")
        {
            Content = JsonContent.Create(new { Action = action, Data = data }, options: new JsonSerializerOptions()),
        };
        if (RootCookie != null) request.Headers.Add("Cookie", RootCookie);
        if (origin != null) request.Headers.Add("Origin", origin);
        using var response = await Client.SendAsync(request);
        // The body is parsed whatever the HTTP status, so callers inspect Success and ErrorCode
        // themselves.
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task ExpectAsync(string action, object data)
    {
        var result = await RunAsRoot(action, data);
        if (!result.GetProperty("Success").GetBoolean())
        {
            // The log is joined under the lock so output arriving meanwhile cannot change the list
            // during enumeration.
            lock (_log) throw new InvalidOperationException(action + ": " + result + "\n" + string.Join('\n', _log));
        }
    }

    private void Start(string directory, string dll, Dictionary<string, string> environment, params string[] arguments)
    {
        // Takes the most recently written matching DLL anywhere under bin, whichever configuration
        // or target produced it; it throws if none exists.
        string path = Directory.GetFiles(Path.Combine(directory, "bin"), dll, SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
        var start = new ProcessStartInfo("dotnet", [path, .. arguments]) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        // These entries override any same-named variables inherited from the test process.
        foreach (var (key, value) in environment) start.Environment[key] = value;
        var process = Process.Start(start)!;
        // A null Data marks the end of a stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
        // Reading must begin explicitly, otherwise the handlers above never fire.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    private async Task WaitAsync(HttpClient client, string path)
    {
        // Polls every 500 ms. A connection failure is swallowed only while under three minutes
        // have passed and every started process is still running; otherwise it propagates and
        // setup fails.
        for (var waited = Stopwatch.StartNew(); ; await Task.Delay(500))
        {
            try
            {
                if ((await client.GetAsync(path)).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) when (waited.Elapsed < TimeSpan.FromMinutes(3) && _processes.All(p => !p.HasExited))
            {
            }
        }
    }

    public async Task DisposeAsync()
    {
        Client?.Dispose();
        foreach (var process in _processes.Where(p => !p.HasExited))
        {
            // Kills the whole tree so that anything a process spawned goes too, then waits so the
            // files under Root are released.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        try
        {
            // An IOException while deleting the data root is ignored, so cleanup does not fail the
            // run.
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
