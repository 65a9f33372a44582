/*
 * String codes tagging where a campaign came from, either imported or the Obrovik code.
 */
namespace TalteRex.App.MetaAds.Constants;

public static class CampaignOrigins
{
    public const string Imported = "IMPORTED";
    public const string Obrovik = "OBROVIK";
}
