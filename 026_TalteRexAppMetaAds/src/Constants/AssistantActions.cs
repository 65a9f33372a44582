/*
 * String codes for the two actions the assistant can trigger: sync and daily report.
 */
namespace TalteRex.App.MetaAds.Constants;

public static class AssistantActions
{
    public const string SyncNow = "SYNC_NOW";
    public const string SendDailyReport = "SEND_DAILY_REPORT";
}
