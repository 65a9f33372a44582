/*
 * Base address and version segment used to build Graph API request addresses.
 */
namespace TalteRex.App.MetaAds.Constants;

public static class MetaAdsDefaults
{
    public const string GraphApiVersion = "v26.0";
    public const string GraphBaseUrl = "https://graph.facebook.com";
}
