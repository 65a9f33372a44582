/*
 * Protects text with AES, where each named key is a stored payload holding an AES IV, the AES key
 * wrapped by a freshly generated 2048-bit RSA key, and that RSA key pair in base64. CreateKey
 * builds the payload and sends it to the key store through a SaveKey action on the component
 * context. Encrypt, Decrypt and RotateKey read the payload back through GetKeyFromKeyStore, which
 * runs a GetKey action and turns the reply into a payload, a pair of nulls for a missing key, or
 * an error result. Encrypt and Decrypt unwrap the AES key with the stored RSA private key on each
 * call, then run AES with the stored IV. The AES key size comes from plugin configuration that
 * SaveConfiguration writes under GetCode().
 */
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Text;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Encryption;
using TalteRex.Abstractions.Providers.Key.Store;
using TalteRex.Plugin.Encryption.AESRSA.Extensions;
using TalteRex.Plugin.Encryption.AESRSA.Models;

namespace TalteRex.Plugin.Encryption.AESRSA;

/// <summary>
/// RSA + AES Encryption Plugin.
///
/// Secure combination using:
/// - AES for fast encryption.
/// - RSA for securely protecting AES keys.
///
/// Designed for secure encryption of data at rest.
/// </summary>
public class AESRSAEncryptionPlugin : TalteRexPluginBase, IEncryptionProviderPlugin
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<AESRSAEncryptionPlugin> _logger;
    /// <summary>
    /// Serves as both the key store gateway through RunAction and the per-plugin configuration
    /// store through SetConfig and GetConfig; the constructor ensures it is non-null.
    /// </summary>
    private readonly IComponentContext _componentContext;

    /// <summary>
    /// SaveConfiguration and CreateKey both pass this code as the first key to SetConfig and
    /// GetConfig, so the stored key size is found only while they agree on it.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_PLUGIN_ENCRYPTION_AESRSA";
    }

    public override string GetProvider()
    {
        return "OBROVIK_PROVIDER_ENCRYPTION";
    }

    /// <summary>
    /// Only sets the loaded status; no keys or configuration are read here.
    /// </summary>
    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Checks the AES key size without storing it. A missing or blank value passes and a
    /// non-numeric one fails, while a numeric value must be 128, 192 or 256; for example "512"
    /// returns "Invalid key size '512'. Allowed values: 128, 192, 256".
    /// </summary>
    public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
    {
        try
        {
            // A null dictionary is treated as empty, so it succeeds through the blank-value path.
            configs ??= [];

            // The setting's key name comes from configuration, and the same name is used when
            // saving and when CreateKey reads the value back.
            string rsaKeySizeConfig = OBROVIKConfiguration.Get().Plugin().AESRSA().KeySize;

            object? keySizeValue = configs.GetValueOrDefault(rsaKeySizeConfig);
            string? keySizeString = keySizeValue?.ToString();

            if (string.IsNullOrWhiteSpace(keySizeString))
                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();

            if (!int.TryParse(keySizeString, out int keySize))
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult("Key size must be numeric.");

            int[] allowed = [128, 192, 256];

            if (!allowed.Contains(keySize))
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult($"Invalid key size '{keySize}'. Allowed values: {string.Join(", ", allowed)}");

            return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Stores whatever string the entry holds, because only TestConfiguration checks the value. A
    /// missing entry stores "256", while a present but blank value such as " " skips SetConfig
    /// entirely.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        configs ??= [];

        string rsaKeySizeConfig = OBROVIKConfiguration.Get().Plugin().AESRSA().KeySize;

        object? keySizeValue = configs.GetValueOrDefault(rsaKeySizeConfig);
        string keySizeString = keySizeValue?.ToString() ?? "256";  // Default to 256 if not set

        if (!string.IsNullOrWhiteSpace(keySizeString))
            _componentContext.SetConfig(GetCode(), rsaKeySizeConfig, keySizeString);

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Succeeds for every phase; the phase, context and user arguments are not read, so no key is
    /// created at install time.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Returns the uninstalled result without running any key store action.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Plugin constructor - receives all dependencies via DI.
    /// </summary>
    public AESRSAEncryptionPlugin(
        IComponentContext componentContext,
        IHttpContextAccessor httpContextAccessor,
        ILogger<AESRSAEncryptionPlugin> logger)
    {
        // A missing context fails construction at once, because every key operation and
        // configuration lookup goes through it; the logger and accessor are stored as given.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in AESRSAEncryptionPlugin");
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Encrypts UTF-8 text with the named key's AES key and IV and returns base64 ciphertext. With
    /// createIfNotExist set, a missing key is generated and then read back before use; otherwise a
    /// missing key returns KEY_NOT_FOUND. The options argument is not read.
    /// </summary>
    public async Task<APIResult> Encrypt(string text, string keyName, Dictionary<string, object>? options = null, bool createIfNotExist = false)
    {
        try
        {
            var (payload, keyStoreError) = await GetKeyFromKeyStore(keyName);
            if (keyStoreError is not null)
            {
                // GetKeyFromKeyStore already turns store misses into a null payload with no error.
                // This branch therefore covers error results whose message still names a missing
                // key, such as one built from a caught exception.
                if (createIfNotExist && IsKeyMissingResult(keyStoreError))
                {
                    payload = null;
                }
                else
                {
                    return keyStoreError;
                }
            }

            if (payload is null && !createIfNotExist)
                return ErrorCodes.Get().Encryption().KEY_NOT_FOUND.GetAPIResult("Key '" + keyName + "' not found.");
            if (payload is null && createIfNotExist)
            {
                // After creation the payload is fetched again rather than taken from CreateKey, so
                // encryption uses exactly what the key store returns.
                APIResult result = await CreateKey(keyName);
                if (!result.Success)
                {
                    return result;
                }

                var createdKey = await GetKeyFromKeyStore(keyName);
                payload = createdKey.Item1;
                keyStoreError = createdKey.Item2;
                if (keyStoreError is not null)
                {
                    if (IsKeyMissingResult(keyStoreError))
                    {
                        // A miss right after a successful save is reported as not found and is not
                        // retried.
                        return ErrorCodes.Get().Encryption().KEY_NOT_FOUND.GetAPIResult("Key '" + keyName + "' was not found after creation.");
                    }

                    return keyStoreError;
                }
            }

            // A stored JSON payload that lacks the IV, the wrapped key or the private key is
            // treated the same as a missing key.
            if (payload?.IV is null || payload.EncryptedAESKey is null || payload.RSAPrivateKey is null)
                return ErrorCodes.Get().Encryption().KEY_NOT_FOUND.GetAPIResult("Key '" + keyName + "' not found.");

            byte[] iv = Convert.FromBase64String(payload.IV);
            byte[] encryptedAesKey = Convert.FromBase64String(payload.EncryptedAESKey);
            byte[] privateKeyBytes = Convert.FromBase64String(payload.RSAPrivateKey!);

            byte[] aesKey;
            // The RSA private key is imported on every call and disposed right after it unwraps
            // the AES key, so this class keeps no key material between calls.
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportPkcs8PrivateKey(privateKeyBytes, out _);
                // The padding must match the OAEP-SHA256 that CreateKey used to wrap the key;
                // otherwise Decrypt throws and the generic error path is taken.
                aesKey = rsa.Decrypt(encryptedAesKey, RSAEncryptionPadding.OaepSHA256);
            }

            // Aes.Create defaults to CBC with PKCS7 padding, so the output grows to the next
            // multiple of 16 bytes, adding a full block when the input already fills one; a 5-byte
            // text gives 16 cipher bytes and 24 base64 characters.
            using var aes = Aes.Create();
            aes.Key = aesKey;
            aes.IV = iv;

            using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

            byte[] plainBytes = Encoding.UTF8.GetBytes(text);
            byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            string cipherTextBase64 = Convert.ToBase64String(cipherBytes);

            return SuccessCodes.Get().Encryption().DATA_ENCRYPTED.GetAPIResult(cipherTextBase64);
        }
        catch (TalteRexException e)
        {
            _logger.LogError(e.Message);
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Returns one of three shapes: a parsed payload with no error, two nulls when the key is
    /// missing or has no usable payload, or a null payload with an error result. Callers rely on
    /// the missing case carrying no error.
    /// </summary>
    private async Task<(AESRSAPayloadModel? Payload, APIResult? ErrorResult)> GetKeyFromKeyStore(string keyName)
    {
        try
        {
            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().KeyStore().GetKey,
                Data = new GetKeyRequestModel
                {
                    Name = keyName
                }
            };

            APIResult result = await _componentContext.RunAction(actionRequest);
            // A null reply counts as an error, not as a missing key.
            if (result is null)
                return (null, ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Key store returned no result."));

            if (!result.Success)
            {
                // A failure whose message names a missing key becomes a plain miss, so Encrypt can
                // decide whether to create the key.
                if (IsKeyMissingResult(result))
                    return (null, null);

                _logger.LogWarning("Key store failed for '" + keyName + "': " + result.Message);
                return (null, result);
            }

            if (result.Data is null)
            {
                _logger.LogWarning("No key data found for '" + keyName + "'.");
                return (null, null);
            }

            // The reply data must be a dictionary whose Payload entry holds the JSON that
            // CreateKey saved.
            string? payloadJson = TryExtractPayloadJson(result.Data);
            if (!string.IsNullOrWhiteSpace(payloadJson))
            {
                return (AESRSAPayloadModel.Deserialize(payloadJson), null);
            }

            _logger.LogWarning("Key '" + keyName + "' found, but no payload available.");
            return (null, null);
        }
        catch (TalteRexException e)
        {
            _logger.LogError(e.Message);
            return (null, e.GetAPIResult());
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return (null, ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message));
        }
    }

    /// <summary>
    /// Accepts any non-generic IDictionary, which Dictionary&lt;string, object&gt; implements. The
    /// "Payload" lookup uses the dictionary's own comparer, and a null entry value yields null.
    /// </summary>
    private static string? TryExtractPayloadJson(object data)
    {
        if (data is not System.Collections.IDictionary dict || dict.Count == 0)
        {
            return null;
        }

        if (!dict.Contains("Payload"))
        {
            return null;
        }

        return dict["Payload"]?.ToString();
    }

    /// <summary>
    /// Classifies results by their message text, not by code, using a case-insensitive substring
    /// match. A message like "error: key_not_found" counts as missing, and a null or blank message
    /// never does.
    /// </summary>
    private static bool IsKeyMissingResult(APIResult result)
    {
        string? message = result.Message;
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("KEY_NOT_FOUND", StringComparison.OrdinalIgnoreCase)
               || message.Contains("NO_DATA_FOUND", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a new payload and saves it under keyName with type AES_RSA, returning the key store's
    /// result as is. The key material itself is not returned, so callers read it back through
    /// GetKeyFromKeyStore.
    /// </summary>
    public async Task<APIResult> CreateKey(string keyName)
    {
        try
        {
            // Get key size from configuration
            object? keySizeValue = _componentContext.GetConfig(GetCode(), OBROVIKConfiguration.Get().Plugin().AESRSA().KeySize);
            // An absent or non-numeric setting falls back to 256, while "192" gives a 24-byte AES
            // key. A size the AES implementation rejects throws and comes back as a generic error.
            int keySize = 256; // Default to AES-256
            if (keySizeValue != null)
            {
                string keySizeString = keySizeValue.ToString()!;
                if (int.TryParse(keySizeString, out int parsedKeySize))
                {
                    keySize = parsedKeySize;
                }
            }

            // Create new AES key and IV
            using Aes aes = Aes.Create();
            aes.KeySize = keySize; // Set custom key size
            aes.GenerateKey();
            aes.GenerateIV();
            using ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

            // Create new RSA key pair
            using RSA rsa = RSA.Create(2048);
            // Both halves of the pair are exported as base64 DER, the public key as
            // SubjectPublicKeyInfo and the private key as PKCS#8. PKCS#8 is the form Encrypt and
            // Decrypt import.
            string rsaPublicKeyPem = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
            string rsaPrivateKeyPem = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey());
            // With a 2048-bit key and OAEP-SHA256, an AES key of up to 32 bytes becomes a 256-byte
            // wrapped key.
            byte[] encryptedAesKey = rsa.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA256);

            // Convert IV and EncryptedAESKey from byte[] to base64 strings for JSON serialization
            string type = "AES_RSA";

            // The payload keeps the private key beside the wrapped AES key, so Encrypt and Decrypt
            // need nothing but this payload to recover the AES key.
            AESRSAPayloadModel payload = AESRSAPayloadModel.Build(
                aes.IV,
                encryptedAesKey,
                rsaPublicKeyPem,
                rsaPrivateKeyPem
            );
            string payloadJson = AESRSAPayloadModel.Serialize(payload);

            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().KeyStore().SaveKey,
                Data = new SaveKeyRequestModel
                {
                    Name = keyName,
                    Type = type,
                    Payload = payloadJson
                }
            };

            APIResult result = await _componentContext.RunAction(actionRequest);
            return result;
        }
        catch (TalteRexException e)
        {
            _logger.LogError(e.Message);
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Reverses Encrypt by unwrapping the AES key with the stored private key, decrypting the
    /// base64 ciphertext with the stored IV and decoding UTF-8. A missing key returns KEY_NOT_FOUND
    /// and is never created here.
    /// </summary>
    public async Task<APIResult> Decrypt(string encrptedText, string keyName)
    {
        try
        {
            var (payload, keyStoreError) = await GetKeyFromKeyStore(keyName);
            if (keyStoreError is not null)
            {
                if (IsKeyMissingResult(keyStoreError))
                {
                    return ErrorCodes.Get().Encryption().KEY_NOT_FOUND.GetAPIResult(
                        "Key '" + keyName + "' not found. Save a password first to create the encryption key.");
                }

                return keyStoreError;
            }

            if (payload is null)
                return ErrorCodes.Get().Encryption().KEY_NOT_FOUND.GetAPIResult("Key '" + keyName + "' not found.");

            byte[] iv = Convert.FromBase64String(payload.IV);
            byte[] encryptedAesKey = Convert.FromBase64String(payload.EncryptedAESKey);
            byte[] privateKeyBytes = Convert.FromBase64String(payload.RSAPrivateKey!);

            byte[] aesKey;
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportPkcs8PrivateKey(privateKeyBytes, out _);
                aesKey = rsa.Decrypt(encryptedAesKey, RSAEncryptionPadding.OaepSHA256);
            }

            // Decrypt
            byte[] cipherBytes = Convert.FromBase64String(encrptedText);

            // Invalid base64 input throws FormatException, and ciphertext from another key usually
            // fails the PKCS7 padding check with a CryptographicException; both reach the generic
            // handler below.
            using var aes = Aes.Create();
            aes.Key = aesKey;
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

            string plaintext = Encoding.UTF8.GetString(plainBytes);

            return SuccessCodes.Get().Encryption().DATA_DECRYPTED.GetAPIResult(plaintext);
        }
        catch (TalteRexException e)
        {
            _logger.LogError(e.Message);
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Decryption failed");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Rotates only a key that already exists: a store error or a miss is returned before CreateKey
    /// runs, and success is reported as KEY_CREATED carrying the key name. Ciphertext made before
    /// the call used the previous payload's AES key and IV. The cancellation token is not read.
    /// </summary>
    public async Task<APIResult> RotateKey(string keyId, CancellationToken ct = default)
    {
        try
        {
            (AESRSAPayloadModel? payload, APIResult? keyStoreError) = await GetKeyFromKeyStore(keyId);
            if (keyStoreError != null)
            {
                return keyStoreError;
            }

            if (payload == null)
            {
                return ErrorCodes.Get().Encryption().KEY_NOT_FOUND.GetAPIResult("Key '" + keyId + "' not found.");
            }

            // The new key replaces the one kept under the same name.
            APIResult createResult = await CreateKey(keyId);
            return createResult.Success ? SuccessCodes.Get().Encryption().KEY_CREATED.GetAPIResult(keyId) : createResult;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Hash and Validate always throw NotSupportedException instead of returning an APIResult.
    /// </summary>
    public APIResult Hash(string text, Dictionary<string, object>? options = null)
    {
        throw new NotSupportedException("Hashing is not supported by this encryption plugin.");
    }

    public APIResult Validate(string text, string hash, Dictionary<string, object>? options = null)
    {
        throw new NotSupportedException("Hash validation is not supported by this encryption plugin.");
    }
}
