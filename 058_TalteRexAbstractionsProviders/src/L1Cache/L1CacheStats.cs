/*
 * L1 counters plus a key count. HitRatio is hits over all lookups, and 0 when there are none: 1
 * hit and 3 misses give 0.25.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

public class L1CacheStats
{
    public int KeyCount { get; set; }
    public long Hits { get; set; }
    public long Misses { get; set; }
    public double HitRatio => (Hits + Misses) == 0
        ? 0
        : (double)Hits / (Hits + Misses);
}
