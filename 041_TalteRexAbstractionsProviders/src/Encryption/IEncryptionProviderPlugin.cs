/*
 * Typed plugin contract for encryption, decryption and key rotation. Only RotateKey accepts a
 * CancellationToken, which defaults to none.
 */
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Encryption;

public interface IEncryptionProviderPlugin
{
    Task<APIResult> Encrypt(string text, string keyName, Dictionary<string, object>? options = null, bool CreateIfNotExist = false);
    Task<APIResult> Decrypt(string encryptedText, string KeyName);
    Task<APIResult> RotateKey(string KeyName, CancellationToken ct = default);
}
