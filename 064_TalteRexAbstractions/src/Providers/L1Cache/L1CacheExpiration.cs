/*
 * Describes how long a cache entry lives: an expiry type plus an optional duration, built through
 * three factories.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

using System;

public class L1CacheExpiration
{
    public enum ExpirationType
    {
        Absolute,
        Sliding,
        Never
    }

    public ExpirationType Type { get; set; }
    public TimeSpan? Duration { get; set; }

    /// <summary>
    /// Absolute and Sliding both store the given duration unchanged, so callers pass the exact
    /// TimeSpan they want.
    /// </summary>
    public static L1CacheExpiration Absolute(TimeSpan duration)
    {
        return new L1CacheExpiration
        {
            Type = ExpirationType.Absolute,
            Duration = duration
        };
    }

    public static L1CacheExpiration Sliding(TimeSpan duration)
    {
        return new L1CacheExpiration
        {
            Type = ExpirationType.Sliding,
            Duration = duration
        };
    }

    /// <summary>
    /// Never is a property rather than a field, so each read builds a new instance with Duration
    /// left null.
    /// </summary>
    public static L1CacheExpiration Never =>
        new L1CacheExpiration
        {
            Type = ExpirationType.Never
        };
}
