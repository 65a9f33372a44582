/*
 * Success codes for a hash created and a hash that matched its text, both typed Hash and built
 * afresh by SuccessCodes.Hash().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Hash;

public class HashSuccessCodes
{
    public readonly SuccessCode HASH_CREATED = new SuccessCode
    {
        Code = "HASH_CREATED",
        Message = "OBROVIK_PROVIDER_HASH_HASH_CREATED",
        Type = "Hash"
    };

    public readonly SuccessCode HASH_VALIDATED = new SuccessCode
    {
        Code = "HASH_VALIDATED",
        Message = "OBROVIK_PROVIDER_HASH_HASH_VALIDATED",
        Type = "Hash"
    };
}

public static class HashSuccessCodeExtension
{
    public static HashSuccessCodes Hash(this SuccessCodes sc) => new();
}
