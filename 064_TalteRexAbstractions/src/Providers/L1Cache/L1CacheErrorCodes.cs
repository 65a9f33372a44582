/*
 * Groups the error codes for the first cache tier; each ErrorCode pairs a short Code with a
 * Message string and the Type tag L1Cache, and callers reach them through ErrorCodes.L1Cache().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L1Cache;

public class L1CacheErrorCodes
{
    public readonly ErrorCode CACHE_MISS = new() { Code = "CACHE_MISS", Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_MISS", Type = "L1Cache" };
    public readonly ErrorCode PLEASE_PROVIDE_CACHE_KEY = new() { Code = "PLEASE_PROVIDE_CACHE_KEY", Message = "OBROVIK_PROVIDER_L1_CACHE_PLEASE_PROVIDE_CACHE_KEY", Type = "L1Cache" };
}

public static class L1CacheErrorCodesExtension
{
    public static L1CacheErrorCodes L1Cache(this ErrorCodes ec) => new() { };
}
