/*
 * Runs the background-jobs provider's jobs on Hangfire, with its job storage in the platform
 * PostgreSQL database (Hangfire keeps its own tables in the "hangfire" schema there). The provider
 * hands each job over as an expression; Hangfire stores it, and its server, started with the host,
 * runs it. Results carry the Hangfire job id (or the recurring job's name) as Data.
 */
using System.Globalization;
using System.Linq.Expressions;
using Hangfire;
using Hangfire.PostgreSql;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.BackgroundJobs;

namespace TalteRex.Plugin.Background.Jobs.Hangfire;

public class HangfireBackgroundJobsPlugin : TalteRexPluginBase, IBackgroundJobsProviderPlugin
{
    private const string PlatformConnectionStringKey = "OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING";

    private readonly IComponentContext _componentContext;

    public HangfireBackgroundJobsPlugin(IComponentContext componentContext)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in HangfireBackgroundJobsPlugin");
    }

    public override string GetCode() => "OBROVIK_PLUGIN_BACKGROUND_JOBS_HANGFIRE";

    public override string GetProvider() => "OBROVIK_PROVIDER_BACKGROUND_JOBS";

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Runs before the component contexts exist, so the platform connection string is read from the
    /// process environment. The server starts with the host and sets Hangfire's current storage,
    /// which the static job API below uses (components get their own service container).
    /// </summary>
    public override IServiceCollection ConfigureServices(IServiceCollection services, bool isProduction)
    {
        string connectionString = Environment.GetEnvironmentVariable(PlatformConnectionStringKey) ?? "";
        services.AddHangfire(configuration => configuration
            .UsePostgreSqlStorage(options => options.UseNpgsqlConnection(connectionString)));
        services.AddHangfireServer();
        return services;
    }

    public APIResult Enqueue<T>(Expression<Action<T>> expression)
    {
        string jobId = BackgroundJob.Enqueue(expression);
        return SuccessCodes.Get().BackgroundJobs().JOB_ENQUEUED_SUCCESSFULLY.GetAPIResult(jobId);
    }

    /// <summary>
    /// The delay is a TimeSpan in its invariant text form, e.g. "00:00:30" or "7.00:00:00"; "0" runs
    /// the job at once.
    /// </summary>
    public APIResult Schedule<T>(Expression<Action<T>> expression, string delay)
    {
        if (!TimeSpan.TryParse(delay, CultureInfo.InvariantCulture, out TimeSpan timeSpan) || timeSpan < TimeSpan.Zero)
        {
            return ErrorCodes.Get().BackgroundJobs().INVALID_DELAY_FORMAT.GetAPIResult(delay);
        }

        string jobId = BackgroundJob.Schedule(expression, timeSpan);
        return SuccessCodes.Get().BackgroundJobs().JOB_SCHEDULED_SUCCESSFULLY.GetAPIResult(jobId);
    }

    public APIResult Recurring<T>(string jobName, Expression<Action<T>> expression, string cron)
    {
        RecurringJob.AddOrUpdate(jobName, expression, cron);
        return SuccessCodes.Get().BackgroundJobs().RECURRING_JOB_SCHEDULED_SUCCESSFULLY.GetAPIResult(jobName);
    }

    /// <summary>
    /// Moves the job to Hangfire's Deleted state, so a job still waiting never runs.
    /// </summary>
    public APIResult Delete(string jobId)
    {
        return BackgroundJob.Delete(jobId)
            ? SuccessCodes.Get().BackgroundJobs().JOB_DELETED_SUCCESSFULLY.GetAPIResult(jobId)
            : ErrorCodes.Get().BackgroundJobs().JOB_NOT_FOUND.GetAPIResult(jobId);
    }
}
