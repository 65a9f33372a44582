/*
 * Tests call the background-jobs provider as root, then read the PostgreSQL tables directly: the
 * provider's tracked-jobs table and the hangfire schema. Each job request asks the provider to run
 * TRACK_JOB with a GUID-based tag. Polling TrackedRows for that tag shows whether the job ran and
 * when it was scheduled. WaitFor repeats such a poll until it holds or 90 seconds pass. Scalar
 * reads hangfire's own records of job states and recurring registrations.
 */
using System.Diagnostics;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.BackgroundJobs;

/// <summary>
/// The background-jobs provider with its Hangfire plugin. Each job re-runs an action under the
/// provider's own context; the jobs here run the provider's TrackJob, so a job that ran leaves a
/// row in the tracked-jobs collection, tagged as the test chose.
/// </summary>
[Collection(HostCollection.Name)]
public class BackgroundJobsTests(HostFixture host)
{
    /// <summary>
    /// Begins every provider action name and also the tracked-jobs table name queried in
    /// TrackedRows.
    /// </summary>
    private const string Prefix = "OBROVIK_PROVIDER_BACKGROUND_JOBS_";

    [Fact]
    public async Task Enqueued_job_runs_once_scheduled_job_runs_after_its_delay_and_deleted_job_never_runs()
    {
        // The "N" format gives 32 hex digits without hyphens; the suffixes -enqueued, -scheduled
        // and -deleted give each job its own tag.
        string tag = Guid.NewGuid().ToString("N");
        // Taken before any request, so a scheduled row's ScheduledOn can be checked against it.
        DateTime requested = DateTime.UtcNow;
        await Succeeds("RUN_ENQUEUE_BACKGOUND_JOB", new { ActionRequest = TrackJob(tag + "-enqueued", Prefix + "TEST") });
        // Delay is an hh:mm:ss string: three seconds here, and ten minutes for the job deleted
        // next, long enough that it cannot run before the delete.
        await Succeeds("RUN_SCHEDULE_BACKGOUND_JOB", new { Delay = "00:00:03", ActionRequest = TrackJob(tag + "-scheduled", Prefix + "TEST") });
        // Data of a schedule result is the job id as a string; it is parsed to a long to match
        // hangfire.job.id.
        string deleted = (await Succeeds("RUN_SCHEDULE_BACKGOUND_JOB", new { Delay = "00:10:00", ActionRequest = TrackJob(tag + "-deleted", Prefix + "TEST") }))
            .GetProperty("Data").GetString();
        await Succeeds("RUN_DELETE_BACKGOUND_JOB", new { JobId = deleted });

        // Waits only for the two jobs that should run; the deleted job's fate is read from
        // hangfire.job instead.
        await WaitFor(async () => (await TrackedRows(tag + "-enqueued")).Count == 1 && (await TrackedRows(tag + "-scheduled")).Count == 1);
        var scheduled = (await TrackedRows(tag + "-scheduled")).Single();
        // E.g. a request at 12:00:00.4 requires ScheduledOn no earlier than 12:00:03.4.
        Assert.True((DateTime)scheduled["ScheduledOn"] >= requested.AddSeconds(3));
        Assert.Equal("Deleted", await Scalar("SELECT statename FROM hangfire.job WHERE id = @id", ("id", long.Parse(deleted))));

        // "soon" does not parse as a delay, so the schedule is refused before any job is made.
        var badDelay = await host.RunAsRoot(Prefix + "RUN_SCHEDULE_BACKGOUND_JOB", new { Delay = "soon", ActionRequest = TrackJob(tag, Prefix + "TEST") });
        Assert.Equal("INVALID_DELAY_FORMAT", badDelay.GetProperty("ErrorCode").GetString());
        var unknown = await host.RunAsRoot(Prefix + "RUN_DELETE_BACKGOUND_JOB", new { JobId = "0" });
        Assert.Equal("JOB_NOT_FOUND", unknown.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Recurring_job_is_registered_under_its_name_and_cron()
    {
        string name = "test-recurring-" + Guid.NewGuid().ToString("N");
        // The cron "0 3 * * *" fires daily at 03:00, so the job does not run during the test; only
        // its registration is checked.
        await Succeeds("RUN_RECCURING_BACKGOUND_JOB", new { JobName = name, Cron = "0 3 * * *", ActionRequest = TrackJob(name, Prefix + "TEST") });

        // Recurring job names sit in hangfire.set under the key recurring-jobs, and each job's
        // settings sit in hangfire.hash under "recurring-job:" plus its name.
        Assert.Equal(name, await Scalar("SELECT value FROM hangfire.set WHERE key = 'recurring-jobs' AND value = @name", ("name", name)));
        Assert.Equal("0 3 * * *", await Scalar("SELECT value FROM hangfire.hash WHERE key = @key AND field = 'Cron'", ("key", "recurring-job:" + name)));
    }

    [Fact]
    public async Task Tracked_job_status_is_set_by_its_component_but_users_and_other_components_actions_are_refused()
    {
        string tag = Guid.NewGuid().ToString("N");
        // This TRACK_JOB names an action outside the provider's prefix. The wait below expects its
        // job to reach Succeeded while only one row exists for the shared tag, so the foreign
        // request leaves no tracked row.
        string foreign = (await Succeeds("RUN_ENQUEUE_BACKGOUND_JOB", new { ActionRequest = TrackJob(tag, "OBROVIK_APP_OTHER_ACTION") })).GetProperty("Data").GetString();
        await Succeeds("RUN_ENQUEUE_BACKGOUND_JOB", new { ActionRequest = TrackJob(tag, Prefix + "TEST") });
        // Both parts must hold together, so the row count is trusted only after the foreign job
        // has finished.
        await WaitFor(async () => (await TrackedRows(tag)).Count == 1
            && await Scalar("SELECT statename FROM hangfire.job WHERE id = @id", ("id", long.Parse(foreign))) == "Succeeded");
        // The row's Id, a Guid, is what SET_TRACKED_JOB_STATUS takes.
        Guid id = (Guid)(await TrackedRows(tag)).Single()["Id"];
        Assert.Equal(Prefix + "TEST", (await TrackedRows(tag)).Single()["Action"]);

        // The status change goes through a job, so it runs under the provider's own context; the
        // same action called directly is refused by the loop below.
        await Succeeds("RUN_ENQUEUE_BACKGOUND_JOB", new { ActionRequest = new { Action = Prefix + "SET_TRACKED_JOB_STATUS", Data = new { Id = id, Status = "Completed" } } });
        await WaitFor(async () => (string)(await TrackedRows(tag)).Single()["Status"] == "Completed");

        // One anonymous object carries the fields of all three actions. Each one called directly
        // as root is refused with COMPONENT_ACTION_NOT_ALLOWED.
        foreach (string action in new[] { "TRACK_JOB", "GET_TRACKED_JOBS", "SET_TRACKED_JOB_STATUS" })
        {
            var refused = await host.RunAsRoot(Prefix + action, new { Id = id, Tag = tag, Action = Prefix + "TEST", Status = "Cancelled" });
            Assert.Equal("COMPONENT_ACTION_NOT_ALLOWED", refused.GetProperty("ErrorCode").GetString());
        }
    }

    /// <summary>
    /// The job runs TRACK_JOB with the tag as both JobId and Tag and records the given action in
    /// the Action column.
    /// </summary>
    private static object TrackJob(string tag, string action) =>
        new { Action = Prefix + "TRACK_JOB", Data = new { JobId = tag, Tag = tag, Action = action } };

    /// <summary>
    /// Fails the test with the action name and the full result when Success is false, otherwise
    /// returns the result.
    /// </summary>
    private async Task<JsonElement> Succeeds(string action, object data)
    {
        JsonElement result = await host.RunAsRoot(Prefix + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result;
    }

    /// <summary>
    /// Each call opens its own connection and returns every row for the tag as a column-name to
    /// value dictionary. Null columns hold DBNull.Value.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> TrackedRows(string tag)
    {
        await using var connection = new NpgsqlConnection(host.ConnectionString);
        await connection.OpenAsync();
        // Quoting keeps the mixed-case table and column names; the tag goes in as a parameter.
        await using var command = new NpgsqlCommand("SELECT \"Id\", \"Action\", \"Status\", \"ScheduledOn\" FROM system.\"OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS\" WHERE \"Tag\" = @tag", connection);
        command.Parameters.AddWithValue("tag", tag);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<Dictionary<string, object>>();
        while (await reader.ReadAsync())
        {
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
        }
        return rows;
    }

    /// <summary>
    /// Returns the first column of the first row as text, or null when no row matches. A comparison
    /// with "Succeeded" therefore stays false until the row exists.
    /// </summary>
    private async Task<string> Scalar(string sql, (string Name, object Value) parameter)
    {
        await using var connection = new NpgsqlConnection(host.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        return (await command.ExecuteScalarAsync())?.ToString();
    }

    /// <summary>Hangfire's workers look for new jobs every 15 seconds.</summary>
    private static async Task WaitFor(Func<Task<bool>> condition)
    {
        // The condition is checked before each half-second wait, so one already true returns at
        // once. Past 90 seconds the assertion fails with "timed out".
        for (var waited = Stopwatch.StartNew(); !await condition(); await Task.Delay(500))
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(90), "timed out");
        }
    }
}
