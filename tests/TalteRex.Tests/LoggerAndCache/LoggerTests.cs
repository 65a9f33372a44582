/*
 * Checks where host log entries end up: a request carries a fresh marker in its query, and the
 * marker is then looked for in the database logger, the rolling log file and the captured console
 * output. Entries reach the logger plugins asynchronously, so reads go through Eventually, which
 * polls until an action reports success. The database and file tests also delete what they find
 * through the plugins' delete actions, and the file test checks that a name reaching outside the
 * log folder is refused.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TalteRex.Tests.LoggerAndCache;

/// <summary>
/// The logger provider hands every entry of the host's logging to its plugins. A request whose
/// query holds a marker is logged by the host at Information ("Request starting ...?probe=marker"),
/// so the marker shows where that entry landed. The workspace setup configures the database and
/// file loggers at information and the console logger at warning.
/// </summary>
[Collection(HostCollection.Name)]
public class LoggerTests(HostFixture host)
{
    [Fact]
    public async Task Database_log_holds_a_logged_request_until_it_is_deleted()
    {
        string marker = await LoggedRequest();

        // GET_LOGS fails until some entry matches the marker, so Eventually retries it; a page of
        // ten covers one request's entries.
        JsonElement logs = await Eventually(() => host.RunAsRoot("OBROVIK_PLUGIN_LOGGER_DATABASE_GET_LOGS", new { FilterText = marker, Page = 1, PageSize = 10 }));
        var entries = logs.GetProperty("Data").EnumerateArray().ToList();
        Assert.All(entries, e => Assert.Equal("INFORMATION", e.GetProperty("Level").GetString()));
        // The ids of all matched entries, used for both delete actions below.
        var ids = entries.Select(e => e.GetProperty("Id").GetString()).ToList();

        // The first id goes through single delete and the rest through batch delete, so both
        // actions run; with one match the batch receives an empty list and must still succeed.
        var one = await host.RunAsRoot("OBROVIK_PLUGIN_LOGGER_DATABASE_DELETE_LOG", new { Id = ids[0] });
        Assert.True(one.GetProperty("Success").GetBoolean(), one.ToString());
        var rest = await host.RunAsRoot("OBROVIK_PLUGIN_LOGGER_DATABASE_DELETE_LOGS_BY_IDS", new { Ids = ids.Skip(1) });
        Assert.True(rest.GetProperty("Success").GetBoolean(), rest.ToString());

        // With every matched entry deleted, the filtered read reports DATA_NOT_FOUND rather than
        // an empty list.
        var after = await host.RunAsRoot("OBROVIK_PLUGIN_LOGGER_DATABASE_GET_LOGS", new { FilterText = marker });
        Assert.Equal("DATA_NOT_FOUND", after.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task File_log_lists_reads_and_deletes_the_rolling_file()
    {
        string marker = await LoggedRequest();

        // Assigned inside the polling lambda; once Eventually returns, it names the file whose
        // content held the marker.
        string fileName = null;
        await Eventually(async () =>
        {
            var files = await host.RunAsRoot("OBROVIK_PLUGIN_LOGGER_FILE_GET_LOG_FILES", new { });
            // Returning default yields an Undefined element, which Eventually counts as a failed
            // attempt and retries.
            if (!files.GetProperty("Success").GetBoolean()) return default;
            foreach (var file in files.GetProperty("Data").EnumerateArray())
            {
                fileName = file.GetProperty("FileName").GetString();
                var content = await Content(fileName, marker);
                if (content.Contains(marker)) return files;
            }
            return default;
        });
        // The rolling file name is log_ followed by word characters and .log.
        Assert.Matches(@"^log_\w+\.log$", fileName);

        var deleted = await host.RunAsRoot("OBROVIK_PLUGIN_LOGGER_FILE_DELETE_LOG_FILE", new { FileName = fileName });
        Assert.True(deleted.GetProperty("Success").GetBoolean(), deleted.ToString());
        // After deletion the same name no longer yields the marker: either the read fails and
        // Content gives an empty string, or the file holds no such entry.
        Assert.DoesNotContain(marker, await Content(fileName, marker));

        // A relative path climbing out of the log folder is refused with INVALID_CONFIGURATION
        // instead of being read.
        var outside = await host.RunAsRoot("OBROVIK_PLUGIN_LOGGER_FILE_GET_LOG_FILE_CONTENT", new { FileName = "../manifest.json" });
        Assert.Equal("INVALID_CONFIGURATION", outside.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Console_log_prints_entries_at_or_above_its_level_only()
    {
        string marker = await LoggedRequest();
        // Waiting for the database copy ensures the entry has been dispatched to the plugins
        // before the console output is checked.
        await Eventually(() => host.RunAsRoot("OBROVIK_PLUGIN_LOGGER_DATABASE_GET_LOGS", new { FilterText = marker }));

        // The console logger's own line form is "[timestamp] Level Category: message".
        Assert.DoesNotContain(host.Log.Split('\n'), line => line.Contains("] Information Microsoft.AspNetCore.Hosting.Diagnostics: ") && line.Contains(marker));
        // Warning entries do appear on the console, so the absence above comes from the level and
        // not from an empty log.
        Assert.Contains(host.Log.Split('\n'), line => line.Contains("] Warning Microsoft.AspNetCore.Server.Kestrel: Overriding address(es)"));
    }

    private async Task<string> LoggedRequest()
    {
        string marker = Guid.NewGuid().ToString("N");
        // Only the logged request matters, so the response is disposed unread; the "N" format
        // keeps the marker a plain 32-character hex word.
        using var response = await host.Client.PostAsJsonAsync("core/RunAction?probe=" + marker, new { Action = "OBROVIK_CORE_IS_INITIALIZED" });
        return marker;
    }

    private async Task<string> Content(string fileName, string filterText)
    {
        var result = await host.RunAsRoot("OBROVIK_PLUGIN_LOGGER_FILE_GET_LOG_FILE_CONTENT", new { FileName = fileName, FilterText = filterText });
        // A failed read maps to an empty string, so callers can test Contains without checking
        // Success.
        return result.GetProperty("Success").GetBoolean() ? result.GetProperty("Data").GetProperty("Content").GetString() : "";
    }

    /// <summary>Entries reach the plugins without being awaited, so a read waits for them a little.</summary>
    private static async Task<JsonElement> Eventually(Func<Task<JsonElement>> read)
    {
        JsonElement result = default;
        // Up to 40 attempts with a 250 ms pause after each, about ten seconds in all; an attempt
        // counts only if the result is an object whose Success is true.
        for (int attempt = 0; attempt < 40; attempt++, await Task.Delay(250))
        {
            result = await read();
            if (result.ValueKind == JsonValueKind.Object && result.GetProperty("Success").GetBoolean()) return result;
        }
        // An Undefined result, left by a read that returned default, is not printed, so the
        // message ends empty.
        Assert.Fail("no entry arrived: " + (result.ValueKind == JsonValueKind.Undefined ? "" : result.ToString()));
        // Not reached, since Assert.Fail throws; it only satisfies the return type.
        return result;
    }
}
