/*
 * Starts the built host as a separate dotnet process once and shares it with the test classes in
 * the host collection. InitializeAsync links the repository's components into a fresh data root,
 * recreates the PostgreSQL database and flushes one Redis database. It then starts the servers
 * from the StandIn classes, launches the host, polls its health check and drives setup and root
 * login. Tests depend on the Client, RootCookie and RootUserId it sets. RestartAsync replaces both
 * the process and the client, and _log gathers the process output for assertions and error
 * messages.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests;

/// <summary>
/// Starts the built host once for all tests: its own data root (the build's components, linked),
/// a fresh database, standalone mode, and a free localhost port.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// Only the default connection string uses this name; RecreateDatabaseAsync drops whichever
    /// database ConnectionString names, including one set through the environment variable.
    /// </summary>
    public const string DatabaseName = "talterex_tests";

    /// <summary>The Redis database the shared cache tier uses during the tests; emptied at start.</summary>
    public const int RedisDatabase = 9;

    /// <summary>
    /// Replaced on every start; RestartAsync and DisposeAsync kill it together with its child
    /// processes.
    /// </summary>
    private Process _host;
    /// <summary>
    /// Filled by the output and error handlers on background threads, so every read and write locks
    /// on the list.
    /// </summary>
    private readonly List<string> _log = [];

    /// <summary>
    /// Used by InitializeAsync for setup and login, and by tests that sign in again.
    /// </summary>
    public const string RootEmail = "root@example.com";
    public const string RootPassword = "Root#Password1";
    /// <summary>The front end the host lists as its allowed origin; emailed links point at it.</summary>
    public const string FrontEndOrigin = "https://app.example.org";

    /// <summary>The settings the workspace setup gives the components (ConfigureComponents), by parameter name.</summary>
    public static readonly Dictionary<string, object> SetupConfigs = new()
    {
        ["OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_JWT_TOKEN_ISSUER"] = "talterex-tests",
        ["OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_JWT_TOKEN_SECRET_KEY"] = "tests-signing-key-0123456789abcdef0123456789abcdef",
        ["OBROVIK_PLUGIN_LOGGER_DATABASE_DEFAULT_LOG_LEVEL"] = "information",
        ["OBROVIK_PLUGIN_LOGGER_FILE_DEFAULT_LOG_LEVEL"] = "information",
        ["OBROVIK_PLUGIN_LOGGER_CONSOLE_DEFAULT_LOG_LEVEL"] = "warning",
        ["OBROVIK_HUB_CHANNEL"] = "stable",
        ["OBROVIK_THEME_DEFAULT_MODE"] = "dark",
        ["OBROVIK_THEME_DEFAULT_PALETTE"] = "ocean-blue",
        ["OBROVIK_PROVIDER_EMAIL_DEFAULT_PLUGIN"] = "OBROVIK_PLUGIN_EMAIL_SES",
        ["OBROVIK_PLUGIN_EMAIL_SES_REGION"] = "eu-west-1",
        ["OBROVIK_PLUGIN_EMAIL_SES_ACCESS_KEY"] = "tests-access-key",
        ["OBROVIK_PLUGIN_EMAIL_SES_SECRET_KEY"] = "tests-secret-key",
        ["OBROVIK_PLUGIN_EMAIL_SES_FROM_EMAIL"] = "noreply@example.org",
        ["OBROVIK_PLUGIN_EMAIL_SES_FROM_NAME"] = "Talte Rex",
        ["OBROVIK_PLUGIN_EMAIL_SES_CONFIGURATION_SET"] = "talterex-tests",
        ["OBROVIK_CORE_SYSTEM_ACCESS_LOG_RETENTION_DAYS"] = "400",
        ["OBROVIK_PLUGIN_EMAIL_DORRAVEL_FROM_EMAIL"] = "noreply@example.org",
        ["OBROVIK_APP_EMAIL_STUDIO_CONTACT_EMAIL"] = "contact@example.org",
        ["OBROVIK_PLUGIN_ARCHIVE_ZIP_OUTPUT_DIR"] = Path.Combine(Path.GetTempPath(), "talterex-tests-archives"),
        ["OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_CLIENT_ID"] = "talterex-tests.apps.googleusercontent.com",
        ["OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_CLIENT_SECRET"] = "tests-google-client-secret",
        ["OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_REDIRECT_URI"] = "http://localhost/signin-google",
        ["OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_JWT_TOKEN_ISSUER"] = "talterex-tests-oauth2",
        ["OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_JWT_TOKEN_SECRET_KEY"] = "tests-oauth2-key-0123456789abcde",
        ["OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_SECRET_API_KEY"] = "tests-revenuecat-secret-key",
        ["OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_WEBHOOK_AUTH_HEADER"] = "Bearer tests-revenuecat-webhook",
        ["OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_PROJECT_ID"] = "proj_tests",
    };

    /// <summary>
    /// Computed at construction; it throws when no solution file is found, and then the fixture
    /// cannot be created.
    /// </summary>
    public string RepositoryRoot { get; } = FindRepositoryRoot();
    /// <summary>
    /// A new GUID per run gives every run its own directory, which DisposeAsync deletes.
    /// </summary>
    public string DataRoot { get; } = Path.Combine(Path.GetTempPath(), "talterex-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The environment variable takes precedence. The host process and the tests' direct SQL both
    /// use this string.
    /// </summary>
    public string ConnectionString { get; } = Environment.GetEnvironmentVariable("TALTEREX_TEST_CONNECTION_STRING")
        ?? $"Host=localhost;Port=5432;Database={DatabaseName};Username=talterex;Password=talterex";
    /// <summary>
    /// Set once in InitializeAsync and reused on every restart, so the host keeps the same URL.
    /// </summary>
    public Uri BaseAddress { get; private set; }

    /// <summary>The root user's cookie header value ("AccessToken=..."), signed in after setup.</summary>
    public string RootCookie { get; private set; }
    /// <summary>
    /// The id from the initialize reply, kept as a string; tests parse it into a Guid when they
    /// need one.
    /// </summary>
    public string RootUserId { get; private set; }
    /// <summary>
    /// Cookies are off, so a request carries only a Cookie header its caller adds. RestartAsync
    /// disposes this instance and creates a new one, so a reference kept across a restart points at
    /// a disposed client.
    /// </summary>
    public HttpClient Client { get; private set; }

    /// <summary>Settings that point the host at the stand-in servers the fixture started.</summary>
    private Dictionary<string, string> StandIns { get; set; } = [];

    /// <summary>
    /// Joins a snapshot of the lines with newlines under the lock.
    /// </summary>
    public string Log
    {
        get { lock (_log) return string.Join('\n', _log); }
    }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(DataRoot);
        // One link a component, so an uninstall removes only its link and an install unpacks here.
        foreach (string component in Directory.GetDirectories(Path.Combine(RepositoryRoot, ".data", "components")).SelectMany(Directory.GetDirectories))
        {
            // Mirrors the two-level layout. For example, <repo>/.data/components/A/B becomes
            // <DataRoot>/components/A/B.
            string link = Path.Combine(DataRoot, "components", Path.GetFileName(Path.GetDirectoryName(component)), Path.GetFileName(component));
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            // The link points at the build's own directory, so the component files are not copied.
            Directory.CreateSymbolicLink(link, component);
        }
        // Runs before the host starts, so setup always meets an empty database.
        await RecreateDatabaseAsync();
        await EmptyRedisAsync();

        // This port becomes the host's Kestrel URL in StartHostAsync.
        int port = StandIn.FreePort();
        BaseAddress = new Uri($"http://localhost:{port}/");
        // The five-minute timeout leaves room for long setup actions.
        Client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = BaseAddress, Timeout = TimeSpan.FromMinutes(5) };
        // ToDictionary throws on a duplicate key, so two of these servers cannot both supply the
        // same setting.
        StandIns = SourceControl.GitHubStandIn.Start(RepositoryRoot)
            .Concat(ExternalAuth.GoogleStandIn.Start(RepositoryRoot))
            .Concat(Media.StorageStandIns.Start(RepositoryRoot))
            .Concat(Payments.RevenueCatStandIn.Start(RepositoryRoot))
            .ToDictionary();
        // StandIns must be filled first, because StartHostAsync copies it into the process
        // environment.
        await StartHostAsync();

        // Workspace setup as a client drives it, then the root login.
        await Expect("OBROVIK_CORE_CONFIGURE_COMPONENTS", new { Configs = SetupConfigs });
        // Configuration must come before initialization. A failure throws with the log and fails
        // every test in the collection.
        var initialized = await Expect("OBROVIK_CORE_INITIALIZE", new { Username = "root", Fullname = "Root User", Email = RootEmail, Password = RootPassword });
        RootUserId = initialized.GetProperty("Data").GetProperty("Id").GetString();
        // The login comes last, after the root user exists.
        RootCookie = await Login(RootEmail, RootPassword);
    }

    /// <summary>
    /// Stops the host and starts it again on the same data root and database; out of standalone
    /// mode it returns once the host answers.
    /// </summary>
    public async Task RestartAsync(bool standalone = true)
    {
        // Waiting for the exit ensures the old process is gone before the new one is started on
        // the same port.
        _host.Kill(entireProcessTree: true);
        await _host.WaitForExitAsync();
        // Clearing the log makes assertions after a restart see only the new process's output.
        lock (_log) _log.Clear();
        // Connections to the stopped process are dead; a new client opens fresh ones.
        Client.Dispose();
        // Uses the same settings as InitializeAsync.
        Client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = BaseAddress, Timeout = TimeSpan.FromMinutes(5) };
        await StartHostAsync(standalone);

        // The host answers while its boot jobs (reconcile, update scripts, components' OnAppReady)
        // still run; root can act once they are done.
        for (var waited = Stopwatch.StartNew(); standalone && waited.Elapsed < TimeSpan.FromMinutes(2); await Task.Delay(500))
        {
            // Polls every 500 ms for up to two minutes in standalone mode. On timeout the loop
            // simply ends and the test fails at its own assertions. Out of standalone mode the
            // condition is false at once and the loop body never runs.
            if ((await RunAsRoot("OBROVIK_CORE_GET_HOME")).GetProperty("Success").GetBoolean()) break;
        }
    }

    private async Task StartHostAsync(bool standalone = true)
    {
        string hostDirectory = Path.Combine(RepositoryRoot, "052_TalteRex");
        // When several builds exist under bin, for example Debug and Release, the DLL written most
        // recently is used; First throws when there is none.
        string hostDll = Directory.GetFiles(Path.Combine(hostDirectory, "bin"), "TalteRex.Core.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();

        var start = new ProcessStartInfo("dotnet", [hostDll])
        {
            WorkingDirectory = hostDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["OBROVIK_DATA_ROOT"] = DataRoot;
        start.Environment["OBROVIK_STANDALONE"] = standalone ? "true" : "false";
        start.Environment["OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING"] = ConnectionString;
        // Uses Redis on the default local port with RedisDatabase, the same database
        // EmptyRedisAsync flushes.
        start.Environment["OBROVIK_PLUGIN_L2_CACHE_HMS_CONNECTION_STRING"] = $"localhost:6379,defaultDatabase={RedisDatabase}";
        start.Environment["OBROVIK_CORS_ALLOWED_ORIGINS"] = FrontEndOrigin;
        // Entries set after the fixed settings above override them when a key repeats, but the two
        // settings below win over any entry.
        foreach (var (key, value) in StandIns) start.Environment[key] = value;
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        start.Environment["Kestrel__Endpoints__Http__Url"] = BaseAddress.ToString().TrimEnd('/');
        _host = Process.Start(start)!;
        // Null Data marks the end of a stream and is skipped; both streams go into the same list
        // in arrival order.
        _host.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
        _host.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
        _host.BeginOutputReadLine();
        _host.BeginErrorReadLine();

        // Connection failures are swallowed only while less than three minutes have passed and the
        // process is still running. After that the HttpRequestException propagates and the start
        // fails.
        for (var waited = Stopwatch.StartNew(); ; await Task.Delay(500))
        {
            try
            {
                if ((await Client.GetAsync("core/HealthCheck")).IsSuccessStatusCode) break;
            }
            catch (HttpRequestException) when (waited.Elapsed < TimeSpan.FromMinutes(3) && !_host.HasExited)
            {
            }
        }
    }

    /// <summary>Signs in and answers the cookie header value the host reads the caller from.</summary>
    public async Task<string> Login(string email, string password)
    {
        // Posts directly instead of using RunAction, because the cookie comes from the response
        // headers.
        using var response = await Client.PostAsJsonAsync("core/RunAction",
            new { Action = "OBROVIK_PROVIDER_AUTHENTICATION_LOGIN", Data = new { Email = email, Password = password } });
        // Each Set-Cookie value is cut at its first ';' to drop attributes. For example,
        // "AccessToken=abc; Path=/" becomes "AccessToken=abc", ready to send as a Cookie header.
        string cookie = response.Headers.TryGetValues("Set-Cookie", out var values)
            ? values.Select(v => v.Split(';')[0]).FirstOrDefault(v => v.StartsWith("AccessToken="))
            : null;
        // Without an AccessToken cookie the login counts as failed, and the exception carries the
        // response body.
        return cookie ?? throw new InvalidOperationException("Login failed: " + await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Used during fixture setup. It turns a host that does not answer, or a reply whose Success is
    /// false, into an exception that carries the log.
    /// </summary>
    private async Task<JsonElement> Expect(string action, object data)
    {
        JsonElement result;
        try
        {
            result = await RunAction(action, data);
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException(action + ": the host did not answer\n" + Log, exception);
        }
        // GetProperty throws when the reply has no Success field.
        if (!result.GetProperty("Success").GetBoolean())
        {
            throw new InvalidOperationException(action + ": " + result + "\n" + Log);
        }
        return result;
    }

    /// <summary>Stores one setting of a component as root, the way the workspace manager app does.</summary>
    public async Task Configure(string code, string type, string key, object value)
    {
        // Sends a one-entry Configuration dictionary, so each call stores a single key.
        var result = await RunAsRoot("OBROVIK_APP_WORKSPACE_MANAGER_SET_COMPONENT_CONFIGURATION",
            new { Code = code, Type = type, Configuration = new Dictionary<string, object> { [key] = value } });
        if (!result.GetProperty("Success").GetBoolean())
        {
            throw new InvalidOperationException(key + ": " + result);
        }
    }

    /// <summary>POST /core/RunAction as root.</summary>
    public Task<JsonElement> RunAsRoot(string action, object data = null) => RunAction(action, data, RootCookie);

    /// <summary>POST /core/RunAction as the caller the cookie names (anonymous without one).</summary>
    public async Task<JsonElement> RunAction(string action, object data = null, string cookie = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "core/RunAction")
        {
            // Property names as declared (PascalCase), as the host writes them.
            Content = JsonContent.Create(new { Action = action, Data = data }, options: new JsonSerializerOptions()),
        };
        // Without a cookie the request is anonymous, because the client never stores cookies.
        if (cookie != null)
        {
            request.Headers.Add("Cookie", cookie);
        }
        // The status code is not checked, and the body is parsed as JSON whatever the status.
        using var response = await Client.SendAsync(request);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task DisposeAsync()
    {
        // Stops the StandIn servers before the host is killed.
        StandIn.StopAll();
        Client?.Dispose();
        // The pattern also covers a null _host, when startup failed before Process.Start.
        if (_host is { HasExited: false })
        {
            _host.Kill(entireProcessTree: true);
            await _host.WaitForExitAsync();
        }
        try
        {
            // Only an IOException is ignored, which can leave the temporary directory behind; any
            // other exception propagates.
            Directory.Delete(DataRoot, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    private async Task RecreateDatabaseAsync()
    {
        var target = new NpgsqlConnectionStringBuilder(ConnectionString);
        // Connects to the postgres database, since the target cannot be dropped over its own
        // connection, and turns pooling off for this connection.
        var admin = new NpgsqlConnectionStringBuilder(ConnectionString) { Database = "postgres", Pooling = false };
        await using var connection = new NpgsqlConnection(admin.ConnectionString);
        await connection.OpenAsync();
        // The drop runs before the create; FORCE ends the sessions still open on the target
        // database.
        foreach (string sql in new[] { $"DROP DATABASE IF EXISTS \"{target.Database}\" WITH (FORCE)", $"CREATE DATABASE \"{target.Database}\"" })
        {
            await using var command = new NpgsqlCommand(sql, connection);
            await command.ExecuteNonQueryAsync();
        }
    }

    private static async Task EmptyRedisAsync()
    {
        // Needs redis-cli on the PATH and empties only database RedisDatabase; its exit code is
        // not checked.
        using var flush = Process.Start(new ProcessStartInfo("redis-cli", ["-n", RedisDatabase.ToString(), "flushdb"]) { RedirectStandardOutput = true })!;
        await flush.WaitForExitAsync();
    }

    private static string FindRepositoryRoot()
    {
        // Walks up from the test binaries' directory to the first folder holding the solution
        // file.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "TalteRex.slnx")))
            {
                return directory.FullName;
            }
        }
        throw new InvalidOperationException("TalteRex.slnx not found above " + AppContext.BaseDirectory);
    }
}

/// <summary>
/// xUnit creates one HostFixture for all classes marked with this collection name and disposes it
/// after the last of them.
/// </summary>
[CollectionDefinition(Name)]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
    public const string Name = "host";
}
