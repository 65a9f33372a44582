/*
 * Shared settings for the Graph API endpoint, the sync, daily-report and publish jobs, the LLM
 * provider keys, and the media library folders and type codes. It also holds the code sets for
 * insight levels, report periods, report statuses, assistant actions and Video Studio calls. All
 * values are plain strings or numbers, so changing one changes what every reader of it sends or
 * stores.
 */
namespace TalteRex.App.AdsManager.Constants;

public static class AdsManagerDefaults
{
    public const string GraphApiVersion = "v26.0";
    public const string GraphBaseUrl = "https://graph.facebook.com";
}

/// <summary>
/// Each job name pairs with a standard five-field cron string: minute, hour, day of month, month,
/// day of week.
/// </summary>
public static class AdsManagerJobs
{
    // The provider background-job manager registers jobs by executing this stored action.
    public const string RegisterRecurringAction = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB";

    // Runs every 2 hours.
    public const string SyncJobName = "OBROVIK_APP_ADS_MANAGER_SYNC_EVERY_2H";
    /// <summary>
    /// Fires at minute 0 of hours 0, 2, 4 … 22, twelve runs a day.
    /// </summary>
    public const string SyncCron = "0 */2 * * *";

    // Runs once a day.
    public const string DailyJobName = "OBROVIK_APP_ADS_MANAGER_DAILY_REPORT";
    /// <summary>
    /// Minute 0 of hour 4, one run a day at 04:00 in the scheduler's time zone.
    /// </summary>
    public const string DailyCron = "0 4 * * *";

    // Publishes posts every five minutes.
    public const string PublishJobName = "OBROVIK_APP_ADS_MANAGER_PUBLISH_POSTS";
    /// <summary>
    /// Minutes 0, 5, 10 … 55 of every hour, twelve runs an hour and 288 a day.
    /// </summary>
    public const string PublishCron = "*/5 * * * *";

    /// <summary>
    /// Whole-day counts for sync windows; 30 is the cap for a manual sync.
    /// </summary>
    public const int SyncDays = 2;
    public const int DailyResyncDays = 3;
    public const int MaxManualSyncDays = 30;
}

public static class AdsManagerLlm
{
    /// <summary>The LLM provider the AI assistant uses.</summary>
    public const string ProviderCode = "OBROVIK_PROVIDER_LLM";

    /// <summary>The setting key for the default LLM plugin.</summary>
    public const string DefaultPluginKey = "OBROVIK_PROVIDER_LLM_DEFAULT_PLUGIN";
}

public static class AdsManagerMedia
{
    /// <summary>The folder in the Media Library that holds the Ads Manager app's library.</summary>
    public const string RootFolder = "Ads Manager App";

    /// <summary>The subfolder under <see cref="RootFolder"/> for media.</summary>
    public const string MediaFolder = "Media";

    /// <summary>Max length of a folder name.</summary>
    public const int MaxFolderNameLength = 100;

    /// <summary>The legacy storage bucket of this app.</summary>
    public const string LegacyBucket = "obrovik-app-ads-manager";

    public const string Image = "IMAGE";
    public const string Video = "VIDEO";
    public const string LinkedSource = "media-library";
}

/// <summary>
/// Lowercase values, unlike the uppercase codes elsewhere in this file.
/// </summary>
public static class InsightLevels
{
    public const string Campaign = "campaign";
    public const string Ad = "ad";
}

public static class ReportPeriods
{
    public const string TwoHour = "2H";
    public const string Daily = "DAILY";
    public const string Weekly = "WEEKLY";
    public const string Final = "FINAL";
}

public static class ReportStatuses
{
    public const string Stored = "STORED";
    public const string NoRecipients = "NO_RECIPIENTS";
    public const string Sent = "SENT";
    public const string EmailFailed = "EMAIL_FAILED";
}

public static class AssistantActions
{
    public const string SyncNow = "SYNC_NOW";
    public const string SendDailyReport = "SEND_DAILY_REPORT";
}

/// <summary>
/// Action codes for listing Video Studio projects and renders, and the render values used here.
/// </summary>
public static class VideoStudioActions
{
    /// <summary>
    /// Action names for the Video Studio calls; StatusDone, KindFinal and KindStill are render
    /// field values, matched as exact strings.
    /// </summary>
    public const string ListProjects = "OBROVIK_APP_VIDEO_STUDIO_LIST_PROJECTS";
    public const string ListRenders = "OBROVIK_APP_VIDEO_STUDIO_LIST_RENDERS";
    public const string GetRender = "OBROVIK_APP_VIDEO_STUDIO_GET_RENDER";

    public const string StatusDone = "DONE";
    public const string KindFinal = "FINAL";
    public const string KindStill = "STILL";
}
