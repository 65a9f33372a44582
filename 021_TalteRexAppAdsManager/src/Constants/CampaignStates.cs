/*
 * Campaign lifecycle codes as uppercase strings, plus two sets for the states that allow editing
 * and cancelling. The two sets hold the same four states. Each set uses the default ordinal
 * comparer, so a lookup must match the exact case.
 */
namespace TalteRex.App.AdsManager.Constants;

public static class CampaignStates
{
    public const string Draft = "DRAFT";
    public const string PendingApproval = "PENDING_APPROVAL";
    /// <summary>
    /// LaunchQueued, Launching, Launched and Cancelled are in neither set below.
    /// </summary>
    public const string LaunchQueued = "LAUNCH_QUEUED";
    public const string Launching = "LAUNCHING";
    public const string Launched = "LAUNCHED";
    public const string Rejected = "REJECTED";
    public const string Failed = "FAILED";
    public const string Cancelled = "CANCELLED";

    /// <summary>States in which the owner may still edit the draft.</summary>
    public static readonly HashSet<string> Editable = new()
    {
        Draft, Rejected, Failed, PendingApproval
    };

    /// <summary>States a campaign may be cancelled from.</summary>
    public static readonly HashSet<string> Cancellable = new()
    {
        Draft, Rejected, Failed, PendingApproval
    };
}
