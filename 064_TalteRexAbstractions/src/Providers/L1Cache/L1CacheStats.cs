/*
 * Counts cache hits and misses and derives their ratio from them.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

public class L1CacheStats
{
    public int KeyCount { get; set; }

    public long Hits { get; set; }

    public long Misses { get; set; }

    /// <summary>
    /// Returns 0 when nothing was counted, avoiding division by zero; 3 hits and 1 miss give 0.75.
    /// </summary>
    public double HitRatio =>
        (Hits + Misses == 0)
            ? 0
            : (double)Hits / (Hits + Misses);
}
