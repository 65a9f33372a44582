/*
 * Defines the hash provider's failure codes for empty input, a hash that could not be generated, a
 * hash that did not check out and an operation not allowed. They are reached through
 * ErrorCodes.Hash().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Hash;

public class HashErrorCodes
{
    /// <summary>
    /// Typed Validation rather than Hash, so callers that sort errors by Type treat empty input as
    /// a validation failure.
    /// </summary>
    public readonly ErrorCode DATA_CANNOT_BE_EMPTY = new ErrorCode
    {
        Code = "DATA_CANNOT_BE_EMPTY",
        Message = "OBROVIK_PROVIDER_HASH_DATA_CANNOT_BE_EMPTY",
        Type = "Validation"
    };

    public readonly ErrorCode FAILED_TO_GENERATE_HASH = new ErrorCode
    {
        Code = "FAILED_TO_GENERATE_HASH",
        Message = "OBROVIK_PROVIDER_HASH_FAILED_TO_GENERATE_HASH",
        Type = "Hash"
    };

    public readonly ErrorCode INVALID_HASH = new ErrorCode
    {
        Code = "INVALID_HASH",
        Message = "OBROVIK_PROVIDER_HASH_INVALID_HASH",
        Type = "Hash"
    };

    public readonly ErrorCode INVALID_OPERATION = new ErrorCode
    {
        Code = "INVALID_OPERATION",
        Message = "OBROVIK_PROVIDER_HASH_INVALID_OPERATION",
        Type = "Hash"
    };
}

public static class HashErrorCodeExtension
{
    public static HashErrorCodes Hash(this ErrorCodes ec) => new();
}
