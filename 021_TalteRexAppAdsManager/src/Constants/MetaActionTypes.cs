/*
 * Lists, for each kind of result, the action_type strings that count toward it. A caller reading
 * insights can then match against a whole array rather than a single name.
 */
namespace TalteRex.App.AdsManager.Constants;

/// <summary>
/// Which action_types count as a result of each objective. Outcome-driven campaigns return
/// results under their specific type, never the generic one — counting only "link_click" shows
/// zero for a campaign that is actually producing leads.
/// </summary>
public static class MetaActionTypes
{
    /// <summary>
    /// Only the generic type, which the summary warns understates outcome-driven campaigns when
    /// counted alone.
    /// </summary>
    public static readonly string[] LinkClick = { "link_click" };

    public static readonly string[] LandingPageView =
    {
        "landing_page_view", "omni_landing_page_view"
    };

    /// <summary>
    /// Each array names one kind of result several ways, so matching tests membership in the whole
    /// array, not equality with its first entry.
    /// </summary>
    public static readonly string[] Lead =
    {
        "lead", "onsite_conversion.lead_grouped", "offsite_conversion.fb_pixel_lead"
    };

    public static readonly string[] Registration =
    {
        "complete_registration", "omni_complete_registration",
        "offsite_conversion.fb_pixel_complete_registration"
    };

    public static readonly string[] Purchase =
    {
        "purchase", "omni_purchase", "offsite_conversion.fb_pixel_purchase"
    };
}
