/*
 * Plugin contract that reports its CryptoType and performs typed encryption, decryption, hashing,
 * validation and key rotation. Hash and Validate return synchronously, and the rest return tasks.
 */
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Crypto;

public interface ICryptoProviderPlugin
{
    CryptoType GetCryptoType();

    /// <summary>
    /// Decrypt and RotateKey spell KeyName with a capital letter, so named arguments must match
    /// that exact case.
    /// </summary>
    Task<APIResult> Encrypt(string text, string keyName, Dictionary<string, object>? options = null, bool CreateIfNotExist = false);
    Task<APIResult> Decrypt(string encryptedText, string KeyName);
    APIResult Hash(string text, Dictionary<string, object>? options = null);
    APIResult Validate(string text, string hash, Dictionary<string, object>? options = null);
    Task<APIResult> RotateKey(string KeyName, CancellationToken ct = default);
}
