/*
 * Holds the request and result shapes for second-tier cache calls: key models for get, set, remove
 * and increment, an expiration policy and a statistics snapshot.
 */
namespace TalteRex.Abstractions.Providers.L2Cache;

public class GetL2CacheModel
{
    public string Key { get; set; } = "";
    public TimeSpan? SlidingRefresh { get; set; }
}

public class IncrementL2CacheModel
{
    public string Key { get; set; } = "";
    public long By { get; set; } = 1;
}

public class L2CacheExpiration
{
    public ExpirationType Type { get; set; }
    public TimeSpan? Duration { get; set; }

    public enum ExpirationType { Absolute, Sliding, Never }

    public static L2CacheExpiration Absolute(TimeSpan duration) => new() { Type = ExpirationType.Absolute, Duration = duration };
    public static L2CacheExpiration Sliding(TimeSpan duration) => new() { Type = ExpirationType.Sliding, Duration = duration };
    /// <summary>
    /// This is a property, not a method: it builds a new object on each read and leaves Duration
    /// null.
    /// </summary>
    public static L2CacheExpiration Never => new() { Type = ExpirationType.Never };
}

public class L2CacheStats
{
    public long Hits { get; set; }
    public long Misses { get; set; }
    public long Failures { get; set; }
    public bool IsCircuitOpen { get; set; }
    public DateTimeOffset? CircuitOpenUntil { get; set; }
    public bool IsConnected { get; set; }

    /// <summary>
    /// Yields 0 when Hits and Misses are both 0, which avoids a zero division. With 3 hits and 1
    /// miss it is 3 / 4 = 0.75. Failures do not enter the ratio.
    /// </summary>
    public double HitRatio => Hits + Misses == 0 ? 0 : (double)Hits / (Hits + Misses);
}

public class RemoveL2CacheModel
{
    public string Key { get; set; } = "";
    public bool IsPrefix { get; set; } = false;
}

public class SetL2CacheModel
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// Unless set, entries expire at a fixed 15 minutes.
    /// </summary>
    public L2CacheExpiration Expiration { get; set; } = L2CacheExpiration.Absolute(TimeSpan.FromMinutes(15));
}
