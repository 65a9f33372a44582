/*
 * Lists the success codes an L2 cache reports, one per operation: hit, entry set, key removed, key
 * incremented, purged, cleared, stats loaded and keys loaded. Callers reach the list through
 * sc.L2Cache(). Each call constructs a new group and new SuccessCode objects, so no instance is
 * shared.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L2Cache;

public class L2CacheSuccessCodes
{
    /// <summary>
    /// Every entry keeps Type "L2Cache" and a Message made of OBROVIK_PROVIDER_L2_CACHE_ plus its Code,
    /// the same pattern as the L2 error codes.
    /// </summary>
    public readonly SuccessCode CACHE_HIT = new()
    {
        Code = "CACHE_HIT",
        Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_HIT",
        AdditionalSuccessInformation = null,
        Type = "L2Cache"
    };

    public readonly SuccessCode CACHE_ENTRY_SET = new()
    {
        Code = "CACHE_ENTRY_SET",
        Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_ENTRY_SET",
        AdditionalSuccessInformation = null,
        Type = "L2Cache"
    };

    public readonly SuccessCode CACHE_KEY_REMOVED = new()
    {
        Code = "CACHE_KEY_REMOVED",
        Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_KEY_REMOVED",
        AdditionalSuccessInformation = null,
        Type = "L2Cache"
    };

    /// <summary>
    /// Only the L2 side has an increment outcome; the L1 success codes have no counterpart.
    /// </summary>
    public readonly SuccessCode CACHE_KEY_INCREMENTED = new()
    {
        Code = "CACHE_KEY_INCREMENTED",
        Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_KEY_INCREMENTED",
        AdditionalSuccessInformation = null,
        Type = "L2Cache"
    };

    public readonly SuccessCode CACHE_PURGED = new()
    {
        Code = "CACHE_PURGED",
        Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_PURGED",
        AdditionalSuccessInformation = null,
        Type = "L2Cache"
    };

    public readonly SuccessCode CACHE_CLEARED = new()
    {
        Code = "CACHE_CLEARED",
        Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_CLEARED",
        AdditionalSuccessInformation = null,
        Type = "L2Cache"
    };

    public readonly SuccessCode CACHE_STATS_LOADED = new()
    {
        Code = "CACHE_STATS_LOADED",
        Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_STATS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "L2Cache"
    };

    public readonly SuccessCode CACHE_KEYS_LOADED = new()
    {
        Code = "CACHE_KEYS_LOADED",
        Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_KEYS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "L2Cache"
    };
}

public static class L2CacheSuccessCodesExtension
{
    public static L2CacheSuccessCodes L2Cache(this SuccessCodes sc)
    {
        return new();
    }
}
