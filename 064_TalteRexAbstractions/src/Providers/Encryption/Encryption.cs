/*
 * Declares encryption, decryption and key rotation, with untyped provider calls and a plugin that
 * names keys by string.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Encryption;

public interface IEncryptionProvider
{
    Task<APIResult> Encrypt(object obj);
    Task<APIResult> Decrypt(object obj);
    Task<APIResult> RotateKey(object obj);
}

public interface IEncryptionProviderPlugin
{
    Task<APIResult> Encrypt(string text, string keyName, Dictionary<string, object>? options = null, bool CreateIfNotExist = false);

    Task<APIResult> Decrypt(string encryptedText, string KeyName);

    /// <summary>
    /// RotateKey is the only member that accepts a CancellationToken, defaulting to none.
    /// </summary>
    Task<APIResult> RotateKey(string KeyName, CancellationToken ct = default);
}
