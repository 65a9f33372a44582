/*
 * Lets a crypto plugin report whether it serves encryption or hashing.
 */
namespace TalteRex.Abstractions.Providers.Crypto;

public enum CryptoType
{
    Encryption,
    Hash
}
