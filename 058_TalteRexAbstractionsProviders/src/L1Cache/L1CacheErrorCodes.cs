/*
 * Defines the two error codes an L1 cache can report, a miss and a missing key; unlike L2, it has
 * no unavailable code. Each call to ec.L1Cache() builds a new group.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.L1Cache;

public class L1CacheErrorCodes
{
    /// <summary>
    /// Type is "L1Cache", and Message puts OBROVIK_PROVIDER_L1_CACHE_ in front of the Code.
    /// </summary>
    public readonly ErrorCode CACHE_MISS = new()
    {
        Code = "CACHE_MISS",
        Message = "OBROVIK_PROVIDER_L1_CACHE_CACHE_MISS",
        AdditionalErrorInformation = null,
        Type = "L1Cache"
    };

    public readonly ErrorCode PLEASE_PROVIDE_CACHE_KEY = new()
    {
        Code = "PLEASE_PROVIDE_CACHE_KEY",
        Message = "OBROVIK_PROVIDER_L1_CACHE_PLEASE_PROVIDE_CACHE_KEY",
        AdditionalErrorInformation = null,
        Type = "L1Cache"
    };
}

public static class L1CacheErrorCodesExtension
{
    public static L1CacheErrorCodes L1Cache(this ErrorCodes ec)
    {
        return new();
    }
}
