/*
 * Lists the success codes for the first cache tier, one per completed cache operation. Each
 * carries a Code, a Message string and the Type tag L1Cache, and callers reach them through the
 * extension on SuccessCodes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L1Cache;

public class L1CacheSuccessCodes
{
    /// <summary>
    /// Code repeats the field name, which keeps the name and its string in step.
    /// </summary>
    public readonly SuccessCode CACHE_HIT = new() { Code = "CACHE_HIT", Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_HIT", Type = "L1Cache" };
    public readonly SuccessCode CACHE_ENTRY_SET = new() { Code = "CACHE_ENTRY_SET", Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_ENTRY_SET", Type = "L1Cache" };
    public readonly SuccessCode CACHE_KEY_REMOVED = new() { Code = "CACHE_KEY_REMOVED", Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_KEY_REMOVED", Type = "L1Cache" };
    public readonly SuccessCode CACHE_PURGED = new() { Code = "CACHE_PURGED", Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_PURGED", Type = "L1Cache" };
    public readonly SuccessCode CACHE_CLEARED = new() { Code = "CACHE_CLEARED", Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_CLEARED", Type = "L1Cache" };
    public readonly SuccessCode CACHE_STATS_LOADED = new() { Code = "CACHE_STATS_LOADED", Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_STATS_LOADED", Type = "L1Cache" };
    public readonly SuccessCode CACHE_KEYS_LOADED = new() { Code = "CACHE_KEYS_LOADED", Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_KEYS_LOADED", Type = "L1Cache" };
}

public static class L1CacheSuccessCodesExtension
{
    /// <summary>
    /// Builds a new instance on every call, so each access runs the field initializers again and
    /// yields fresh SuccessCode values.
    /// </summary>
    public static L1CacheSuccessCodes L1Cache(this SuccessCodes sc) => new() { };
}
