/*
 * Lower-case level values choosing whether insights are broken down per campaign or per ad.
 */
namespace TalteRex.App.MetaAds.Constants;

public static class InsightLevels
{
    public const string Campaign = "campaign";
    public const string Ad = "ad";
}
