/*
 * Checks the workspace manager app on a standalone workspace: the component list, reading and
 * setting component configuration, and the core data-access setting. It also covers uninstalling
 * and reinstalling apps from zip uploads, and refusing registry installs. Ok runs an action as
 * root with the manager's prefix by default; another prefix, or an empty one, lets it run other
 * apps' actions. Form posts a multipart request to core/RunFormAction with the root cookie, which
 * is how zip packages are sent. The install test uninstalls two apps, installs them again and
 * restarts the host, so it changes the shared fixture that other tests in the collection use.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalteRex.Tests.WorkspaceApps;

/// <summary>The workspace manager app: the component list, component configuration, and zip installs on a standalone workspace.</summary>
[Collection(HostCollection.Name)]
public class WorkspaceManagerTests(HostFixture host)
{
    private const string Prefix = "OBROVIK_APP_WORKSPACE_MANAGER_";
    private const string Studio = "OBROVIK_APP_COLLECTIONS_STUDIO";

    [Fact]
    public async Task Components_are_listed_allowed_with_their_frontend_entry()
    {
        // GET_COLLECTION returns the components as an array, and each entry has Code, Allowed and
        // RemoteUrl.
        var components = (await Ok("GET_COLLECTION", new { })).GetProperty("Data").EnumerateArray().ToList();
        var portal = components.Single(c => c.GetProperty("Code").GetString() == "OBROVIK_APP_PORTAL");
        Assert.True(portal.GetProperty("Allowed").GetBoolean());
        // Without an Origin header the entry is a path on this host.
        Assert.Equal("/components/apps/OBROVIK_APP_PORTAL/dist/remoteEntry.js", portal.GetProperty("RemoteUrl").GetString());
        Assert.Contains(components, c => c.GetProperty("Code").GetString() == "OBROVIK_PROVIDER_DATABASE");
        // The core component is expected to be the last entry in the list.
        Assert.Equal("OBROVIK_CORE", components[^1].GetProperty("Code").GetString());
    }

    [Fact]
    public async Task A_component_configuration_is_set_read_and_offered_options()
    {
        const string key = Studio + "_SHOW_ALL_RW_COLLECTIONS";
        // Configuration is keyed by the setting's full name. Here the studio's setting is set to
        // the root user's id, which is read back next.
        await Ok("SET_COMPONENT_CONFIGURATION", new { Code = Studio, Type = "app", Configuration = new Dictionary<string, object> { [key] = host.RootUserId } });
        var configuration = (await Ok("GET_CONFIGURATION", new { Code = Studio, Type = "app" })).GetProperty("Data");
        Assert.Equal(host.RootUserId, configuration.GetProperty(key).GetString());

        // Options come as lowercase value/label pairs. The root user's label is "Root User".
        var users = (await Ok("GET_CONFIGURATION_OPTIONS", new { OptionsSource = "Users" })).GetProperty("Data").EnumerateArray();
        Assert.Contains(users, o => o.GetProperty("value").GetString() == host.RootUserId && o.GetProperty("label").GetString() == "Root User");

        // The platform connection is shown without its password.
        var platform = (await Ok("GET_CONFIGURATION", new { Code = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL", Type = "plugin" }))
            .GetProperty("Data").GetProperty("PlatformFromEnvironment");
        // The summary joins host, port, database and user with two spaces and no password. The
        // expected text is rebuilt from the fixture's connection string with Npgsql's builder.
        Assert.True(platform.GetProperty("Present").GetBoolean());
        var connection = new Npgsql.NpgsqlConnectionStringBuilder(host.ConnectionString);
        Assert.Equal($"host={connection.Host}  port={connection.Port}  database={connection.Database}  user={connection.Username}",
            platform.GetProperty("Summary").GetString());
    }

    [Fact]
    public async Task Core_data_access_list_is_kept_read_back_and_refused_when_wrong()
    {
        const string key = "OBROVIK_CORE_SYSTEM_DATA_ACCESS";
        const string retention = "OBROVIK_CORE_SYSTEM_ACCESS_LOG_RETENTION_DAYS";
        // This local helper does not assert success, so refused values can be checked for their
        // error code.
        Task<JsonElement> Set(string name, string value) => host.RunAsRoot(Prefix + "SET_COMPONENT_CONFIGURATION",
            new { Code = "OBROVIK_CORE", Type = "core", Configuration = new Dictionary<string, object> { [name] = value } });

        // Puts only the core component on the data-access list, which takes the workspace manager
        // off it.
        Assert.True((await Set(key, "[\"OBROVIK_CORE\"]")).GetProperty("Success").GetBoolean());
        try
        {
            var core = (await Ok("GET_CONFIGURATION", new { Code = "OBROVIK_CORE", Type = "core" })).GetProperty("Data");
            Assert.Equal("[\"OBROVIK_CORE\"]", core.GetProperty(key).GetString());
            // Setting one key leaves the retention setting at its setup value. ToString gives the
            // value's text, whether it is stored as a string or a number.
            Assert.Equal(HostFixture.SetupConfigs[retention], core.GetProperty(retention).ToString());
            // Off the list, the workspace manager may no longer read the options as system.
            var options = await host.RunAsRoot(Prefix + "GET_CONFIGURATION_OPTIONS", new { OptionsSource = "Users" });
            Assert.Contains("is not allowed system data access", options.GetProperty("AdditionalErrorInformation").GetString());

            // Three refused values: a list naming the records app, a value that is not a JSON
            // array, and a retention of zero days.
            Assert.Equal("INVALID_CONFIGURATION", (await Set(key, "[\"OBROVIK_APP_RECORDS\"]")).GetProperty("ErrorCode").GetString());
            Assert.Equal("INVALID_CONFIGURATION", (await Set(key, "OBROVIK_CORE")).GetProperty("ErrorCode").GetString());
            Assert.Equal("INVALID_CONFIGURATION", (await Set(retention, "0")).GetProperty("ErrorCode").GetString());
        }
        finally
        {
            // Clearing the list in finally restores the manager's access even if an assert above
            // failed. The call after the block confirms the options can be read again.
            await Set(key, "");
        }
        await Ok("GET_CONFIGURATION_OPTIONS", new { OptionsSource = "Users" });
    }

    [Fact]
    public async Task A_component_is_uninstalled_and_installed_again_from_its_zip()
    {
        // The studio's zip is built from its installed directory before the uninstall runs.
        byte[] zip = ZipOf(Path.Combine(host.DataRoot, "components", "apps", Studio));
        await Ok("UNINSTALL_COMPONENT", new { Code = Studio, Type = "app" });
        // Once the studio is uninstalled, its actions no longer resolve.
        Assert.Equal("ACTION_NOT_FOUND", (await host.RunAsRoot(Studio + "_LIST_CONNECTION_STRINGS", new { })).GetProperty("ErrorCode").GetString());

        // An app's uninstall removes every collection its install made, so installing it again finds none in the way.
        byte[] blogs = ZipOf(Path.Combine(host.DataRoot, "components", "apps", "OBROVIK_APP_BLOGS"));
        await Ok("UNINSTALL_COMPONENT", new { Code = "OBROVIK_APP_BLOGS", Type = "app" });
        // The collections list comes from the records app, so its prefix is passed to Ok.
        var collections = (await Ok("GET_COLLECTIONS_INFORMATION", new { }, prefix: "OBROVIK_APP_RECORDS_")).GetProperty("Data");
        Assert.DoesNotContain(collections.EnumerateObject(), c => c.Name.StartsWith("OBROVIK_APP_BLOGS_"));
        Assert.True((await Form("INSTALL_FROM_ZIP", blogs)).GetProperty("Success").GetBoolean());

        // Inspecting the studio zip reports one package that can be installed, marked NEW since
        // the app is now absent.
        var inspected = (await Form("INSPECT_ZIP_PACKAGES", zip)).GetProperty("Data");
        Assert.True(inspected.GetProperty("CanInstall").GetBoolean(), inspected.ToString());
        Assert.Equal("NEW", Assert.Single(inspected.GetProperty("Packages").EnumerateArray()).GetProperty("Change").GetString());

        // The install answers with the queued packages, here only the studio.
        var queued = await Form("INSTALL_FROM_ZIP", zip);
        Assert.True(queued.GetProperty("Success").GetBoolean(), queued.ToString());
        Assert.Equal(Studio, Assert.Single(queued.GetProperty("Data").EnumerateArray()).GetProperty("Code").GetString());

        // The queued package installs when the workspace starts again.
        await host.RestartAsync();
        // An empty prefix runs the full action names of the reinstalled apps.
        await Ok(Studio + "_LIST_CONNECTION_STRINGS", new { }, prefix: "");
        await Ok("OBROVIK_APP_BLOGS_GET_BLOG_POSTS", new { }, prefix: "");
    }

    [Fact]
    public async Task Registry_installs_are_refused_and_uploads_must_be_package_zips()
    {
        // A standalone workspace refuses both listing and installing from the registry.
        var registry = await host.RunAsRoot(Prefix + "LIST_REGISTRY_PACKAGES", new { Search = "notes" });
        Assert.Equal("STANDALONE_REGISTRY_DISABLED", registry.GetProperty("ErrorCode").GetString());
        var install = await host.RunAsRoot(Prefix + "INSTALL_COMPONENT", new { Code = "OBROVIK_APP_NOTES", Version = "1.0.0", Type = "app" });
        Assert.Equal("STANDALONE_REGISTRY_DISABLED", install.GetProperty("ErrorCode").GetString());

        // A form with no file fails validation. Bytes that are not a zip give the package error
        // instead.
        Assert.Equal("DATA_NOT_VALID", (await Form("INSTALL_FROM_ZIP", null)).GetProperty("ErrorCode").GetString());
        Assert.Equal("INVALID_PACKAGE_ZIP", (await Form("INSTALL_FROM_ZIP", "not a zip"u8.ToArray())).GetProperty("ErrorCode").GetString());
    }

    /// <summary>
    /// Zips a component directory into memory and returns the bytes.
    /// </summary>
    private static byte[] ZipOf(string componentDirectory)
    {
        using var buffer = new MemoryStream();
        ZipFile.CreateFromDirectory(componentDirectory, buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// The Action field carries the full action name, and the zip goes in FormFiles as package.zip.
    /// A null zip sends the form with no file part. The response body is parsed as JSON whatever
    /// the HTTP status.
    /// </summary>
    private async Task<JsonElement> Form(string action, byte[] zip)
    {
        using var form = new MultipartFormDataContent { { new StringContent(Prefix + action), "Action" } };
        if (zip != null)
        {
            form.Add(new ByteArrayContent(zip), "FormFiles", "package.zip");
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, "core/RunFormAction") { Content = form };
        request.Headers.Add("Cookie", host.RootCookie);
        using var response = await host.Client.SendAsync(request);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The prefix defaults to the workspace manager's, and the failure message includes the whole
    /// response.
    /// </summary>
    private async Task<JsonElement> Ok(string action, object data, string prefix = Prefix)
    {
        var result = await host.RunAsRoot(prefix + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result;
    }
}
