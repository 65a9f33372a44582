/*
 * Campaign objective codes, helpers that map an objective to whether it needs a pixel and to its
 * optimisation goal, and fixed limits and option lists for campaign content. The helpers compare
 * exact strings. An objective outside the four therefore gets no pixel and the default goal, the
 * same as Traffic.
 */
namespace TalteRex.App.AdsManager.Constants;

public static class CampaignObjectives
{
    // Marketing API objective codes offered here.
    public const string Traffic = "OUTCOME_TRAFFIC";
    public const string Awareness = "OUTCOME_AWARENESS";
    public const string Leads = "OUTCOME_LEADS";
    public const string Sales = "OUTCOME_SALES";

    /// <summary>
    /// Traced through the helpers: "OUTCOME_SALES" gives UsesPixel true and OFFSITE_CONVERSIONS;
    /// "OUTCOME_AWARENESS" gives false and REACH; "OUTCOME_TRAFFIC" and any unmatched string such
    /// as "traffic" both give false and LANDING_PAGE_VIEWS.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Traffic, Awareness, Leads, Sales };

    /// <summary>Whether this objective optimises for conversions and so needs a pixel.</summary>
    public static bool UsesPixel(string objective) => objective is Leads or Sales;

    /// <summary>The Marketing API optimization_goal for an objective.</summary>
    public static string OptimizationGoal(string objective) => objective switch
    {
        Awareness => "REACH",
        Leads or Sales => "OFFSITE_CONVERSIONS",
        _ => "LANDING_PAGE_VIEWS"
    };

    /// <summary>Events offered when Leads / Sales is selected — standard events only.</summary>
    public static readonly IReadOnlyList<string> ConversionEvents = new[]
    {
        "COMPLETE_REGISTRATION", "LEAD", "PURCHASE"
    };
}

/// <summary>
/// Plain numeric caps and option lists; the declarations apply no check themselves. The video pair
/// allows at most 30 polls: 60 minutes at one poll every 2 minutes.
/// </summary>
public static class CampaignRules
{
    public const int MaxAds = 5;
    public const int MaxCountries = 25;
    public const int MinAge = 18;
    public const int MaxAge = 65;
    public const int PrimaryTextMax = 2200;
    public const int HeadlineMax = 255;
    public const int DescriptionMax = 255;
    public const int NameMax = 200;

    /// <summary>Attempts to launch before the campaign is marked FAILED for good.</summary>
    public const int MaxLaunchAttempts = 4;

    /// <summary>
    /// Call-to-action codes accepted by the Marketing API.
    /// </summary>
    public static readonly IReadOnlyList<string> CallsToAction = new[]
    {
        "LEARN_MORE", "SIGN_UP", "APPLY_NOW", "SUBSCRIBE", "SHOP_NOW",
        "BOOK_NOW", "CONTACT_US", "DOWNLOAD", "GET_OFFER"
    };

    /// <summary>How long a fresh video is treated as still processing.</summary>
    public static readonly TimeSpan VideoProcessingLimit = TimeSpan.FromMinutes(60);

    /// <summary>Delay between video status polls.</summary>
    public static readonly TimeSpan VideoPollDelay = TimeSpan.FromMinutes(2);
}
