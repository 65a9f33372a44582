/*
 * Carries a key, a value and its expiry for a cache write.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

using System;

public class SetL1CacheModel
{
    public string Key { get; set; } = "";
    public object? Entry { get; set; }
    /// <summary>
    /// Defaults to a three-second absolute expiry when the caller sets none.
    /// </summary>
    public L1CacheExpiration Expiration { get; set; }
        = L1CacheExpiration.Absolute(TimeSpan.FromSeconds(3));
}
