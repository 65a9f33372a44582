/*
 * Codes for campaign approval requests and their outcomes, and for whether a campaign was imported
 * or created here. StatusRejected has the same text as CampaignStates.Rejected.
 */
namespace TalteRex.App.AdsManager.Constants;

public static class ApprovalActions
{
    public const string EntityCampaign = "CAMPAIGN";
    public const string Launch = "LAUNCH";
    public const string Resume = "RESUME";

    public const string StatusApproved = "APPROVED";
    public const string StatusRejected = "REJECTED";
}

public static class CampaignOrigins
{
    public const string Imported = "IMPORTED";
    public const string Obrovik = "OBROVIK";
}
