/*
 * Describes when an L2 entry expires. The three factories pair a kind with a duration, and Never
 * leaves Duration null. A bare new instance is Absolute with no Duration, because Absolute is the
 * enum's zero value.
 */
namespace TalteRex.Abstractions.Providers.L2Cache;

public class L2CacheExpiration
{
    public enum ExpirationType
    {
        Absolute,
        Sliding,
        Never,
    }

    public ExpirationType Type { get; set; }
    public TimeSpan? Duration { get; set; }

    public static L2CacheExpiration Absolute(TimeSpan duration)
        => new() { Type = ExpirationType.Absolute, Duration = duration };

    public static L2CacheExpiration Sliding(TimeSpan duration)
        => new() { Type = ExpirationType.Sliding, Duration = duration };

    public static L2CacheExpiration Never
        => new() { Type = ExpirationType.Never };
}
