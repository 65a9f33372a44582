/*
 * Untyped-request counterpart of the encryption plugin; the object argument must be checked and
 * cast before use.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Encryption;

public interface IEncryptionProvider
{
    Task<APIResult> Encrypt(object obj);
    Task<APIResult> Decrypt(object obj);
    Task<APIResult> RotateKey(object obj);
}
