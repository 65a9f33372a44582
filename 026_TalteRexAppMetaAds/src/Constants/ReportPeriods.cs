/*
 * Codes for report periods: two-hourly, daily, weekly and a final report.
 */
namespace TalteRex.App.MetaAds.Constants;

public static class ReportPeriods
{
    public const string TwoHour = "2H";
    public const string Daily = "DAILY";
    public const string Weekly = "WEEKLY";
    public const string Final = "FINAL";
}
