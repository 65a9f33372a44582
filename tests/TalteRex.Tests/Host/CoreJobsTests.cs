/*
 * Tests workspace setup, restarts and core component actions against the shared host, which
 * HostFixture has already configured and initialized with a root user. Most tests call actions
 * anonymously or as root through the fixture and check the reply fields. Two tests reach into the
 * process or the database themselves: one restarts the host, and one revokes a table grant through
 * Npgsql. The test that changes the grant restores it and restarts the host in a finally block, so
 * the following tests find a working host.
 */
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.Host;

[Collection(HostCollection.Name)]
public class CoreJobsTests(HostFixture host)
{
    [Fact]
    public async Task Setup_leaves_the_workspace_initialized_and_refuses_a_second_setup()
    {
        // The fixture's InitializeAsync has already finished setup, so an anonymous check reports
        // INITIALIZED.
        var check = await host.RunAction("OBROVIK_CORE_PERFORM_PRE_INITIALIZE_CHECK");
        var initialized = await host.RunAction("OBROVIK_CORE_IS_INITIALIZED");
        // This repeats the fixture's own configure call with the same SetupConfigs, and it must be
        // refused once the workspace is initialized.
        var again = await host.RunAction("OBROVIK_CORE_CONFIGURE_COMPONENTS", new { Configs = HostFixture.SetupConfigs });

        Assert.Equal("INITIALIZED", check.GetProperty("Data").GetProperty("Status").GetString());
        Assert.True(check.GetProperty("Data").GetProperty("IsStandalone").GetBoolean());
        Assert.Equal("OBROVIK_IS_INITIALIZED", initialized.GetProperty("SuccessCode").GetString());
        Assert.Equal("OBROVIK_ALREADY_INITIALIZED", again.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Restart_finds_the_workspace_initialized_without_reinstalling_anything()
    {
        // The process is killed and started again on the same data root and database. RestartAsync
        // returns once root's GET_HOME succeeds or two minutes pass.
        await host.RestartAsync();

        var initialized = await host.RunAction("OBROVIK_CORE_IS_INITIALIZED");
        var home = await host.RunAsRoot("OBROVIK_CORE_GET_HOME");

        Assert.Equal("OBROVIK_IS_INITIALIZED", initialized.GetProperty("SuccessCode").GetString());
        Assert.True(home.GetProperty("Success").GetBoolean(), home.ToString());
        // RestartAsync clears the log, so this searches only output written since the restart.
        Assert.DoesNotContain("is new on disk", host.Log);
        // Signing in again with the setup password shows that the root user survived the restart.
        Assert.NotNull(await host.Login(HostFixture.RootEmail, HostFixture.RootPassword));
    }

    [Fact]
    public async Task Setup_is_refused_while_the_stored_status_cannot_be_read()
    {
        // Opens its own connection for each statement, with the same connection string the host is
        // given, so the grant change does not go through the host.
        async Task Sql(string sql)
        {
            await using var connection = new NpgsqlConnection(host.ConnectionString);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(sql, connection);
            await command.ExecuteNonQueryAsync();
        }
        // Removes read access on the core configs table from the connecting role, which is also
        // the role the host connects as.
        await Sql("REVOKE SELECT ON system.\"OBROVIK_CORE_CONFIGS\" FROM CURRENT_USER");
        try
        {
            // Out of standalone mode, RestartAsync returns as soon as the health check answers and
            // skips its GET_HOME polling.
            await host.RestartAsync(standalone: false);
            var again = await host.RunAction("OBROVIK_CORE_INITIALIZE", new { Username = "root", Fullname = "Root User", Email = HostFixture.RootEmail, Password = HostFixture.RootPassword });

            // A status that cannot be read must end in a GENERIC error rather than a fresh setup,
            // and the log must show that installation never started.
            Assert.Equal("GENERIC", again.GetProperty("ErrorCode").GetString());
            Assert.DoesNotContain("InstallComponents started", host.Log);
        }
        finally
        {
            // Runs even when an assertion fails. It restores the grant and then restarts in
            // standalone mode, so later tests get a host that can read its status again.
            await Sql("GRANT SELECT ON system.\"OBROVIK_CORE_CONFIGS\" TO CURRENT_USER");
            await host.RestartAsync();
        }
    }

    [Fact]
    public async Task Core_configuration_given_at_setup_is_saved_and_tested_by_root_only()
    {
        // The expected values are the OBROVIK_THEME_DEFAULT_MODE and OBROVIK_THEME_DEFAULT_PALETTE
        // entries of SetupConfigs.
        var defaults = (await host.RunAction("OBROVIK_CORE_GET_THEME_DEFAULTS")).GetProperty("Data");
        // No cookie is sent, so the caller is anonymous and must be refused.
        var anonymous = await host.RunAction("OBROVIK_CORE_TEST_CONFIGURE_COMPONENTS", new { Configs = new { } });

        Assert.Equal("dark", defaults.GetProperty("Mode").GetString());
        Assert.Equal("ocean-blue", defaults.GetProperty("Palette").GetString());
        Assert.Equal("UNAUTHORIZED_ACCESS", anonymous.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Entitlements_grant_nothing_in_standalone_mode()
    {
        var instance = await host.RunAsRoot("OBROVIK_CORE_GET_INSTANCE_ENTITLEMENTS");
        var organization = await host.RunAsRoot("OBROVIK_CORE_GET_ORGANIZATION_ENTITLEMENTS");

        // Both lists are expected to be empty while the host runs standalone.
        Assert.Empty(instance.GetProperty("Data").EnumerateArray());
        Assert.Empty(organization.GetProperty("Data").EnumerateArray());
    }

    [Fact]
    public async Task Home_and_inventory_list_the_installed_components_for_root_only()
    {
        var home = await host.RunAsRoot("OBROVIK_CORE_GET_HOME");
        var anonymousHome = await host.RunAction("OBROVIK_CORE_GET_HOME");
        var providers = await host.RunAsRoot("OBROVIK_CORE_GET_INSTALLED_PROVIDERS");
        // Called anonymously, yet its Data must list the core component, unlike GET_HOME, which
        // refuses anonymous callers.
        var downloaded = await host.RunAction("OBROVIK_CORE_GET_DOWNLOADED_COMPONENTS");

        Assert.Contains(home.GetProperty("Data").EnumerateArray(), c => c.GetProperty("Code").GetString() == "OBROVIK_PLUGIN_DATABASE_POSTGRESQL");
        Assert.Equal("UNAUTHORIZED_ACCESS", anonymousHome.GetProperty("ErrorCode").GetString());
        Assert.Contains("OBROVIK_PROVIDER_DATABASE", providers.GetProperty("Data").EnumerateArray().Select(p => p.GetString()));
        Assert.Contains(downloaded.GetProperty("Data").EnumerateArray(), c => c.GetProperty("Code").GetString() == "OBROVIK_CORE");
    }

    [Fact]
    public async Task User_theme_is_saved_per_user_and_an_unknown_mode_is_refused()
    {
        // The mode is sent as "Light " with a capital letter and a trailing space. It is read back
        // as "light", so the host trims and lowercases it before saving.
        var saved = await host.RunAsRoot("OBROVIK_CORE_SET_USER_THEME", new { Mode = "Light ", Palette = "forest" });
        var read = (await host.RunAsRoot("OBROVIK_CORE_GET_USER_THEME")).GetProperty("Data");
        // Only Success is asserted here; the error code is not checked.
        var refused = await host.RunAsRoot("OBROVIK_CORE_SET_USER_THEME", new { Mode = "sepia" });

        Assert.True(saved.GetProperty("Success").GetBoolean(), saved.ToString());
        Assert.Equal("light", read.GetProperty("Mode").GetString());
        Assert.Equal("forest", read.GetProperty("Palette").GetString());
        Assert.False(refused.GetProperty("Success").GetBoolean());
    }

    [Fact]
    public async Task Setup_records_the_root_user_as_an_actor()
    {
        await using var connection = new NpgsqlConnection(host.ConnectionString);
        await connection.OpenAsync();
        // The query is parameterized by the root id that the fixture got from the initialize
        // reply.
        await using var command = new NpgsqlCommand("SELECT \"Type\" FROM system.\"OBROVIK_CORE_ACTORS\" WHERE \"Id\" = @id", connection);
        command.Parameters.AddWithValue("id", Guid.Parse(host.RootUserId));

        // ExecuteScalarAsync answers null when no row matches, so a non-null result means the
        // actor row exists; its Type is not compared.
        Assert.NotNull(await command.ExecuteScalarAsync());
    }
}
