/*
 * Untyped-request counterpart of the crypto plugin contract, so implementations must check the
 * argument's runtime type before use.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Crypto;

public interface ICryptoProvider
{
    Task<APIResult> Encrypt(object obj);
    Task<APIResult> Decrypt(object obj);
    Task<APIResult> Hash(object obj);
    Task<APIResult> Validate(object obj);
    Task<APIResult> RotateKey(object obj);
}
