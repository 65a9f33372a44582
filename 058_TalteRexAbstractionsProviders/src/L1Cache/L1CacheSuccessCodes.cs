/*
 * Lists the success codes an L1 cache reports: hit, entry set, key removed, purged, cleared, stats
 * loaded and keys loaded. It mirrors the L2 list minus the increment outcome, matching the L1
 * plugin, which has no increment. Callers reach it through sc.L1Cache(), which constructs a new
 * group and new SuccessCode objects on every call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L1Cache;

public class L1CacheSuccessCodes
{
    /// <summary>
    /// Each entry carries Type "L1Cache", so an L1 and an L2 code with the same Code string, such
    /// as CACHE_HIT, still differ by Type and Message.
    /// </summary>
    public readonly SuccessCode CACHE_HIT = new()
    {
        Code = "CACHE_HIT",
        Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_HIT",
        AdditionalSuccessInformation = null,
        Type = "L1Cache"
    };

    public readonly SuccessCode CACHE_ENTRY_SET = new()
    {
        Code = "CACHE_ENTRY_SET",
        Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_ENTRY_SET",
        AdditionalSuccessInformation = null,
        Type = "L1Cache"
    };

    public readonly SuccessCode CACHE_KEY_REMOVED = new()
    {
        Code = "CACHE_KEY_REMOVED",
        Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_KEY_REMOVED",
        AdditionalSuccessInformation = null,
        Type = "L1Cache"
    };

    public readonly SuccessCode CACHE_PURGED = new()
    {
        Code = "CACHE_PURGED",
        Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_PURGED",
        AdditionalSuccessInformation = null,
        Type = "L1Cache"
    };

    public readonly SuccessCode CACHE_CLEARED = new()
    {
        Code = "CACHE_CLEARED",
        Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_CLEARED",
        AdditionalSuccessInformation = null,
        Type = "L1Cache"
    };

    public readonly SuccessCode CACHE_STATS_LOADED = new()
    {
        Code = "CACHE_STATS_LOADED",
        Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_STATS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "L1Cache"
    };

    public readonly SuccessCode CACHE_KEYS_LOADED = new()
    {
        Code = "CACHE_KEYS_LOADED",
        Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_KEYS_LOADED",
        AdditionalSuccessInformation = null,
        Type = "L1Cache"
    };

}

public static class L1CacheSuccessCodesExtension
{
    /// <summary>
    /// The receiver is not read; it only attaches the group to SuccessCodes, and the result is a
    /// fresh instance each time.
    /// </summary>
    public static L1CacheSuccessCodes L1Cache(this SuccessCodes sc)
    {
        return new();
    }
}
