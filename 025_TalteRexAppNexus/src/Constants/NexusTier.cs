/*
 * Ordered tiers where NONE is zero, the enum's default value.
 */
namespace TalteRex.App.Nexus.Constants;

public enum NexusTier
{
    NONE,
    BASIC,
    ADVANCED,
    PREMIUM,
}
