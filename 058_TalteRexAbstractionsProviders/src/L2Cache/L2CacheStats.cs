/*
 * Snapshot of L2 counters and connection state. HitRatio ignores Failures: 3 hits and 1 miss give
 * 0.75, and with no lookups it returns 0 rather than NaN.
 */
namespace TalteRex.Abstractions.Providers.L2Cache;

public class L2CacheStats
{
    public long Hits { get; set; }
    public long Misses { get; set; }
    public long Failures { get; set; }
    public bool IsCircuitOpen { get; set; }
    public DateTimeOffset? CircuitOpenUntil { get; set; }
    public bool IsConnected { get; set; }
    public double HitRatio => (Hits + Misses) == 0
        ? 0
        : (double)Hits / (Hits + Misses);
}
