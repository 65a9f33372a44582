/*
 * Requests of the RevenueCat subscriber and promotional entitlement actions.
 */
namespace TalteRex.Plugin.Payment.Gateway.RevenueCat.Models;

public class GetSubscriberRevenueCatModel
{
    public string? AppUserId { get; set; }
}

public class GrantEntitlementRevenueCatModel
{
    public string? AppUserId { get; set; }
    public string? EntitlementId { get; set; }
    /// <summary>RevenueCat promotional duration (daily, weekly, monthly, yearly, lifetime...); empty means lifetime.</summary>
    public string? Duration { get; set; }
}

public class RevokeEntitlementRevenueCatModel
{
    public string? AppUserId { get; set; }
    public string? EntitlementId { get; set; }
}
