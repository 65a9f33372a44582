/*
 * Names, cron schedules and day windows for three recurring background jobs: report sync, daily
 * report and post publishing. Each job name pairs with the cron expression declared beside it, and
 * the day counts bound how far back each sync reaches.
 */
namespace TalteRex.App.MetaAds.Constants;

/// <summary>
/// Background-job registration names.
/// </summary>
public static class MetaAdsJobs
{
    /// <summary>Core provider action used to register a recurring background job.</summary>
    public const string RegisterRecurringAction = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB";

    /// <summary>Reports sync, every 2 hours.</summary>
    public const string SyncJobName = "OBROVIK_APP_META_ADS_SYNC_EVERY_2H";
    /// <summary>
    /// Minute 0 of every second hour, so 00:00, 02:00, 04:00 and on, twelve runs a day.
    /// </summary>
    public const string SyncCron = "0 */2 * * *";

    /// <summary>Daily business report generator.</summary>
    public const string DailyJobName = "OBROVIK_APP_META_ADS_DAILY_REPORT";
    /// <summary>
    /// Once a day, at minute 0 of hour 4.
    /// </summary>
    public const string DailyCron = "0 4 * * *";

    /// <summary>Publish-posts job, every 5 min.</summary>
    public const string PublishJobName = "OBROVIK_APP_META_ADS_PUBLISH_POSTS";
    /// <summary>
    /// Every minute divisible by five, so :00, :05 … :55, which is 288 runs a day.
    /// </summary>
    public const string PublishCron = "*/5 * * * *";

    /// <summary>How many days the 2-hour sync pulls.</summary>
    public const int SyncDays = 2;
    /// <summary>How many days the daily job re-syncs.</summary>
    public const int DailyResyncDays = 3;
    /// <summary>Hard cap on a manual sync range.</summary>
    public const int MaxManualSyncDays = 30;
}
