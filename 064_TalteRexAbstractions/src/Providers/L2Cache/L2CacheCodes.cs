/*
 * Lists the success codes for the second cache tier, reached through SuccessCodes.L2Cache(). The
 * Code strings reuse those of the first tier, so only Message and the Type tag L2Cache tell the
 * tiers apart. This tier adds a code for incremented keys.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L2Cache;

public class L2CacheSuccessCodes
{
    public readonly SuccessCode CACHE_HIT = new() { Code = "CACHE_HIT", Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_HIT", Type = "L2Cache" };
    public readonly SuccessCode CACHE_ENTRY_SET = new() { Code = "CACHE_ENTRY_SET", Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_ENTRY_SET", Type = "L2Cache" };
    public readonly SuccessCode CACHE_KEY_REMOVED = new() { Code = "CACHE_KEY_REMOVED", Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_KEY_REMOVED", Type = "L2Cache" };
    /// <summary>
    /// Has no first-tier counterpart; it pairs with the Increment action and IncrementL2CacheModel.
    /// </summary>
    public readonly SuccessCode CACHE_KEY_INCREMENTED = new() { Code = "CACHE_KEY_INCREMENTED", Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_KEY_INCREMENTED", Type = "L2Cache" };
    public readonly SuccessCode CACHE_PURGED = new() { Code = "CACHE_PURGED", Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_PURGED", Type = "L2Cache" };
    public readonly SuccessCode CACHE_CLEARED = new() { Code = "CACHE_CLEARED", Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_CLEARED", Type = "L2Cache" };
    public readonly SuccessCode CACHE_STATS_LOADED = new() { Code = "CACHE_STATS_LOADED", Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_STATS_LOADED", Type = "L2Cache" };
    public readonly SuccessCode CACHE_KEYS_LOADED = new() { Code = "CACHE_KEYS_LOADED", Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_KEYS_LOADED", Type = "L2Cache" };
}

public static class L2CacheSuccessCodesExtension
{
    /// <summary>
    /// Returns a new instance per call, as the first-tier extensions do.
    /// </summary>
    public static L2CacheSuccessCodes L2Cache(this SuccessCodes sc) => new() { };
}
