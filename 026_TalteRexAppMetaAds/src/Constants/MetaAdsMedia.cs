/*
 * Storage bucket name and upper-case media type codes for images and videos staged for posts.
 */
namespace TalteRex.App.MetaAds.Constants;

public static class MetaAdsMedia
{
    /// <summary>Storage bucket for staged post media.</summary>
    public const string Bucket = "obrovik-app-meta-ads";
    public const string Image = "IMAGE";
    public const string Video = "VIDEO";
}
