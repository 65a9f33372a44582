/*
 * Defines the error codes an L2 cache can report: a miss, a missing key and an unreachable cache.
 * Each call to ec.L2Cache() builds a new group, and with it new ErrorCode objects, so no instance
 * is shared between callers.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L2Cache;

public class L2CacheErrorCodes
{
    /// <summary>
    /// All three entries share Type "L2Cache", and each Message is its Code behind the
    /// OBROVIK_PROVIDER_L2_CACHE_ prefix.
    /// </summary>
    public readonly ErrorCode CACHE_MISS = new()
    {
        Code = "CACHE_MISS",
        Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_MISS",
        AdditionalErrorInformation = null,
        Type = "L2Cache"
    };

    public readonly ErrorCode PLEASE_PROVIDE_CACHE_KEY = new()
    {
        Code = "PLEASE_PROVIDE_CACHE_KEY",
        Message = "OBROVIK_PROVIDER_L2_CACHE_PLEASE_PROVIDE_CACHE_KEY",
        AdditionalErrorInformation = null,
        Type = "L2Cache"
    };

    public readonly ErrorCode CACHE_UNAVAILABLE = new()
    {
        Code = "CACHE_UNAVAILABLE",
        Message = "OBROVIK_PROVIDER_L2_CACHE_CACHE_UNAVAILABLE",
        AdditionalErrorInformation = null,
        Type = "L2Cache"
    };
}

public static class L2CacheErrorCodesExtension
{
    public static L2CacheErrorCodes L2Cache(this ErrorCodes ec)
    {
        return new();
    }
}
