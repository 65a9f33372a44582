/*
 * Describes when an L1 entry expires, with the same three kinds as the L2 type but as a separate
 * class, so one cannot be passed where the other is expected. Never yields a null Duration, the
 * factories do not check their durations, and a bare new instance is Absolute with no Duration.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

public class L1CacheExpiration
{
    public enum ExpirationType
    {
        Absolute,
        Sliding,
        Never,
    }

    public ExpirationType Type { get; set; }

    public TimeSpan? Duration { get; set; }

    public static L1CacheExpiration Absolute(TimeSpan duration)
        => new()
        {
            Type = ExpirationType.Absolute,
            Duration = duration
        };

    public static L1CacheExpiration Sliding(TimeSpan duration)
        => new()
        {
            Type = ExpirationType.Sliding,
            Duration = duration
        };

    public static L1CacheExpiration Never
        => new()
        {
            Type = ExpirationType.Never
        };
}
