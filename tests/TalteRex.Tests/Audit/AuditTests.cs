using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.Audit;

/// <summary>
/// The audit app (013) and its plugin twin (073). Writing a log entry is gated by the
/// OBROVIK_AUDIT_TIER entitlement, which a standalone workspace never grants; reading, filtering,
/// paging and deleting entries are not gated, so those run over rows the test puts in place.
/// </summary>
[Collection(HostCollection.Name)]
public class AuditTests(HostFixture host)
{
    private static readonly string[] Codes = { "OBROVIK_APP_AUDIT", "OBROVIK_PLUGIN_AUDIT" };

    [Fact]
    public async Task Without_the_audit_tier_the_check_refuses_and_intercepted_actions_are_not_logged()
    {
        foreach (string code in Codes)
        {
            var check = await host.RunAsRoot(code + "_CHECK_AUDIT_TIER", "Audit logs");
            Assert.Equal("ENTITLEMENT_INSUFICENT", check.GetProperty("ErrorCode").GetString());
        }

        // Each interceptor skips its own component's actions, so each audits the other's read.
        for (int i = 0; i < 2; i++)
        {
            await host.RunAsRoot("OBROVIK_APP_AUDIT_GET_AUDIT_LOGS", new { });
            await host.RunAsRoot("OBROVIK_PLUGIN_AUDIT_GET_AUDIT_LOGS", new { });
        }
        await Task.Delay(2000);

        Assert.Equal(0L, await Scalar("SELECT count(*) FROM system.\"OBROVIK_APP_AUDIT_LOGS\" WHERE \"Action\" = 'OBROVIK_PLUGIN_AUDIT_GET_AUDIT_LOGS'"));
        Assert.Equal(0L, await Scalar("SELECT count(*) FROM system.\"OBROVIK_PLUGIN_AUDIT_LOGS\" WHERE \"Action\" = 'OBROVIK_APP_AUDIT_GET_AUDIT_LOGS'"));
    }

    [Fact]
    public async Task Logs_are_filtered_paged_and_deleted_one_or_many()
    {
        string tag = Guid.NewGuid().ToString("N");
        var ids = new List<Guid>();
        for (int i = 0; i < 3; i++)
        {
            Guid id = Guid.NewGuid();
            ids.Add(id);
            await Scalar("INSERT INTO system.\"OBROVIK_APP_AUDIT_LOGS\" (\"Id\", \"Action\", \"PageAccessed\", \"CreatedOn\") VALUES (@id, 'OBROVIK_APP_X_SAVE', @page, now())",
                ("id", id), ("page", "/core/RunAction/" + tag.ToUpperInvariant()));
        }

        // The filter matches any value of a row, ignoring case.
        Assert.Equal(3, (await Logs(new { FilterText = tag })).GetArrayLength());
        Assert.Equal(2, (await Logs(new { FilterText = tag, Page = 1, PageSize = 2 })).GetArrayLength());
        Assert.Equal(1, (await Logs(new { FilterText = tag, Page = 2, PageSize = 2 })).GetArrayLength());

        Assert.True((await host.RunAsRoot("OBROVIK_APP_AUDIT_DELETE_AUDIT_LOG", new { Id = ids[0] })).GetProperty("Success").GetBoolean());
        Assert.Equal(2, (await Logs(new { FilterText = tag })).GetArrayLength());
        Assert.True((await host.RunAsRoot("OBROVIK_APP_AUDIT_DELETE_AUDIT_LOGS_BY_IDS", new { Ids = ids.Skip(1) })).GetProperty("Success").GetBoolean());
        Assert.Equal(0, (await Logs(new { FilterText = tag })).GetArrayLength());
    }

    [Fact]
    public async Task A_missing_log_collection_is_made_again_on_read()
    {
        await Scalar("DROP TABLE system.\"OBROVIK_PLUGIN_AUDIT_LOGS\"");
        await Scalar("DELETE FROM system.\"OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION\" WHERE \"Collection\" = 'OBROVIK_PLUGIN_AUDIT_LOGS'");

        // A page size no other read used, so the read is not answered from the record cache.
        var read = await host.RunAsRoot("OBROVIK_PLUGIN_AUDIT_GET_AUDIT_LOGS", new { Page = 1, PageSize = Random.Shared.Next(1000, 1000000) });

        Assert.True(read.GetProperty("Success").GetBoolean(), read.ToString());
        Assert.Equal(0, read.GetProperty("Data").GetArrayLength());
        Assert.Equal(0L, await Scalar("SELECT count(*) FROM system.\"OBROVIK_PLUGIN_AUDIT_LOGS\""));
    }

    private async Task<JsonElement> Logs(object filter)
    {
        var result = await host.RunAsRoot("OBROVIK_APP_AUDIT_GET_AUDIT_LOGS", filter);
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        return result.GetProperty("Data");
    }

    private async Task<object> Scalar(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(host.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        return await command.ExecuteScalarAsync();
    }
}
