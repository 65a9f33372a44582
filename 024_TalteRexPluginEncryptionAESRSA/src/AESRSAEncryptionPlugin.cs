/*
 * Encrypts and decrypts text with an AES key that is wrapped by an RSA key pair, with all parts
 * kept as one JSON payload in a key store reached through component actions. Encrypt and Decrypt
 * both load the payload through GetKeyFromKeyStore, unwrap the AES key with the stored RSA private
 * key using OAEP-SHA256, and then run AES with the stored IV; ciphertext travels as Base64 inside
 * an APIResult. CreateKey generates a new AES key, IV and 2048-bit RSA pair and saves them through
 * the SaveKey action. Encrypt calls it when the key is absent and createIfNotExist is set, and
 * RotateKey calls it for a key that already exists. Failures in the key and cipher methods come
 * back as APIResult values, while Hash and Validate throw.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Encryption;
using TalteRex.Abstractions.Providers.Key.Store;
using TalteRex.Plugin.Encryption.AESRSA.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace TalteRex.Plugin.Encryption.AESRSA
{
    /// <summary>
    /// Encryption provider plugin whose key material lives entirely in the key store, so the
    /// instance keeps no keys between calls.
    /// </summary>
    public class AESRSAEncryptionPlugin : TalteRexPluginBase, IEncryptionProviderPlugin
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<AESRSAEncryptionPlugin> _logger;
        /// <summary>
        /// Gives access to the action runner that carries GetKey and SaveKey requests to the key
        /// store provider; the constructor rejects null.
        /// </summary>
        private readonly IComponentContext _componentContext;

        public override string GetCode() => "OBROVIK_PLUGIN_ENCRYPTION_AESRSA";

        public override string GetProvider() => "OBROVIK_PROVIDER_ENCRYPTION";

        /// <summary>
        /// Loading needs no setup beyond marking the component as loaded.
        /// </summary>
        public override void Load()
        {
            Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// No configuration is read, so any dictionary, even an empty one, validates successfully.
        /// </summary>
        public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
        {
            await Task.CompletedTask;
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
        }

        /// <summary>
        /// Nothing is stored; the call only reports success.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// The try block only builds a success result, so installation does no work in any phase.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
        {
            try
            {
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, ex.Message);
            }
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Plugin call failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The component context is required because every key operation runs through its actions;
        /// the logger and accessor are stored without checks.
        /// </summary>
        public AESRSAEncryptionPlugin(
            IComponentContext componentContext,
            IHttpContextAccessor httpContextAccessor,
            ILogger<AESRSAEncryptionPlugin> logger)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in AESRSAEncryptionPlugin");
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Fetches the key payload, optionally creates it, unwraps the AES key and encrypts the
        /// UTF-8 bytes of text, returning Base64 ciphertext as the result data.
        /// </summary>
        public async Task<APIResult> Encrypt(string text, string keyName, Dictionary<string, object>? options = null, bool createIfNotExist = false)
        {
            try
            {
                AESRSAPayloadModel? header = null;
                (header, var keyStoreError) = await GetKeyFromKeyStore(keyName);
                // An error whose message mentions KEY_NOT_FOUND or NO_DATA_FOUND counts as absence
                // when creation is allowed, and the flow continues to creation; any other error is
                // returned unchanged.
                if (keyStoreError != null)
                {
                    if (createIfNotExist && IsKeyMissingResult(keyStoreError))
                    {
                        header = null;
                        keyStoreError = null;
                    }
                    else
                    {
                        return keyStoreError;
                    }
                }

                // A null header here means the store reported the key missing, returned no data,
                // or returned data without a payload.
                if (header == null && !createIfNotExist)
                {
                    return EncryptionErrorCodeExtension.Encryption(ErrorCodes.Get()).KEY_NOT_FOUND.GetAPIResult($"Key '{keyName}' not found.");
                }

                // After saving, the key is read back so that encryption uses exactly what the
                // store holds, because CreateKey returns only the SaveKey result and not the
                // payload.
                if (header == null && createIfNotExist)
                {
                    var createResult = await CreateKey(keyName);
                    if (!createResult.Success)
                    {
                        return createResult;
                    }

                    (header, keyStoreError) = await GetKeyFromKeyStore(keyName);
                    // A key that still reads as missing right after creation gets its own message,
                    // so it can be told apart from a key that never existed.
                    if (keyStoreError != null)
                    {
                        if (IsKeyMissingResult(keyStoreError))
                        {
                            return EncryptionErrorCodeExtension.Encryption(ErrorCodes.Get()).KEY_NOT_FOUND.GetAPIResult($"Key '{keyName}' was not found after creation.");
                        }

                        return keyStoreError;
                    }
                }

                // Each of IV, EncryptedAESKey and RSAPrivateKey is needed below; a payload missing
                // any of them is reported as a missing key.
                if (header == null || header.IV == null || header.EncryptedAESKey == null || header.RSAPrivateKey == null)
                {
                    return EncryptionErrorCodeExtension.Encryption(ErrorCodes.Get()).KEY_NOT_FOUND.GetAPIResult($"Key '{keyName}' not found.");
                }
                // Malformed Base64 throws a FormatException, which ends in the generic error
                // result.
                var iv = Convert.FromBase64String(header.IV);
                // Unwrap AES key with RSA
                var wrappedAesKey = Convert.FromBase64String(header.EncryptedAESKey);
                var privateBytes = Convert.FromBase64String(header.RSAPrivateKey);
                byte[] aesKeyBytes;
                // The RSA object only unwraps the AES key and is disposed as soon as the raw key
                // bytes are out.
                using (var rsa = RSA.Create())
                {
                    rsa.ImportPkcs8PrivateKey(privateBytes, out _);
                    // The padding must match the one CreateKey used when wrapping, or the unwrap
                    // fails.
                    aesKeyBytes = rsa.Decrypt(wrappedAesKey, RSAEncryptionPadding.OaepSHA256);
                }
                // Aes.Create defaults to CBC mode with PKCS7 padding; a key created by CreateKey
                // unwraps to 32 bytes, giving AES-256.
                using var aes = Aes.Create();
                aes.Key = aesKeyBytes;
                aes.IV = iv;
                using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                // PKCS7 always adds padding, so "hello" (5 bytes) becomes 16 bytes of ciphertext
                // and a 24-character Base64 string, and an empty string also gives 16 bytes.
                byte[] plainBytes = Encoding.UTF8.GetBytes(text);
                string encrypted = Convert.ToBase64String(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
                return EncryptionSuccessCodeExtension.Encryption(SuccessCodes.Get()).DATA_ENCRYPTED.GetAPIResult(encrypted);
            }
            catch (TalteRexException ex)
            {
                // Domain exceptions carry their own result, so only the message is logged and that
                // result is returned.
                _logger.LogError(ex.Message);
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, ex.Message);
            }
        }

        /// <summary>
        /// Returns (payload, null) when found, (null, null) when the key is absent or has no usable
        /// payload, and (null, error) on any other failure.
        /// </summary>
        private async Task<(AESRSAPayloadModel?, APIResult?)> GetKeyFromKeyStore(string keyName)
        {
            try
            {
                TalteRexComponentActionRequest action = new TalteRexComponentActionRequest
                {
                    Action = KeyStoreProviderActionsExtension.KeyStore(ProviderActionsExtension.Provider(Actions.Get())).GetKey,
                    Data = new GetKeyRequestModel
                    {
                        Name = keyName,
                    }
                };
                // The null-forgiving operator assumes Actions is set; if it is not, the resulting
                // exception is caught below and becomes a generic error.
                APIResult? apiResult = await _componentContext.Actions!.RunAction(action);
                if (apiResult == null)
                {
                    return (null, ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Key store returned no result."));
                }

                if (!apiResult.Success)
                {
                    // A missing-key failure is turned into plain absence, so callers decide
                    // whether that is an error.
                    if (IsKeyMissingResult(apiResult))
                    {
                        return (null, null);
                    }

                    _logger.LogWarning("Key store failed for '{KeyName}': {Message} {Extra}", keyName, apiResult.Message, apiResult.AdditionalErrorInformation);
                    return (null, apiResult);
                }
                if (apiResult.Data == null)
                {
                    _logger.LogWarning($"No key data found for '{keyName}'.");
                    return (null, null);
                }

                // The result data must be a dictionary with a Payload entry; any other shape
                // counts as no payload.
                var payloadJson = TryExtractPayloadJson(apiResult.Data);
                if (!string.IsNullOrWhiteSpace(payloadJson))
                {
                    var payloadModel = AESRSAPayloadModel.Deserialize(payloadJson);
                    return (payloadModel, null);
                }

                _logger.LogWarning($"Key '{keyName}' found, but no payload available.");
                return (null, null);
            }
            catch (TalteRexException ex)
            {
                _logger.LogError(ex.Message);
                return (null, ex.GetAPIResult());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return (null, ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, ex.Message));
            }
        }

        /// <summary>
        /// Accepts only a non-empty IDictionary; anything else, including a typed model object,
        /// yields null.
        /// </summary>
        private static string? TryExtractPayloadJson(object data)
        {
            if (data is not System.Collections.IDictionary dictionary || dictionary.Count == 0)
            {
                return null;
            }

            if (!dictionary.Contains("Payload"))
            {
                return null;
            }

            // The entry's value is turned into a string; a null value yields null.
            return dictionary["Payload"]?.ToString();
        }

        /// <summary>
        /// Recognizes missing-key results by a case-insensitive substring of the message, so
        /// "Error: key_not_found" matches while an empty or whitespace message never does.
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
        /// Builds a new AES key and IV, wraps the AES key with a new RSA pair, and stores all of it
        /// under keyName; the SaveKey action's own result is returned.
        /// </summary>
        public async Task<APIResult> CreateKey(string keyName)
        {
            try
            {
                using var aes = Aes.Create();
                // 256 bits gives a 32-byte key.
                aes.KeySize = 256;
                aes.GenerateKey();
                aes.GenerateIV();

                using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                // With 2048-bit RSA and OAEP-SHA256 the largest message is 256 − 2·32 − 2 = 190
                // bytes, so the 32-byte AES key fits easily.
                using var rsa = RSA.Create(2048);

                string publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
                // The private key is stored alongside the wrapped AES key, since Encrypt and
                // Decrypt import it to unwrap that key.
                string privateKey = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey());
                byte[] encryptedAES = rsa.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA256);
                string keyType = "AES_RSA";
                // Build receives the raw IV and wrapped key bytes plus the Base64 key strings; the
                // serialized result is the Payload that GetKeyFromKeyStore reads back.
                string payloadJson = AESRSAPayloadModel.Serialize(AESRSAPayloadModel.Build(aes.IV, encryptedAES, publicKey, privateKey));
                // Save the key using the KeyStore provider's SaveKey action
                TalteRexComponentActionRequest action = new TalteRexComponentActionRequest
                {
                    Action = KeyStoreProviderActionsExtension.KeyStore(ProviderActionsExtension.Provider(Actions.Get())).SaveKey,
                    Data = new SaveKeyRequestModel
                    {
                        Name = keyName,
                        Type = keyType,
                        Payload = payloadJson
                    }
                };
                return await _componentContext.Actions!.RunAction(action);
            }
            catch (TalteRexException ex)
            {
                _logger.LogError(ex.Message);
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, ex.Message);
            }
        }
        /// <summary>
        /// Reverses Encrypt: encryptedText must be Base64 produced with the same stored AES key and
        /// IV.
        /// </summary>
        public async Task<APIResult> Decrypt(string encryptedText, string keyName)
        {
            try
            {
                (var header, var keyStoreError) = await GetKeyFromKeyStore(keyName);
                if (keyStoreError != null)
                {
                    // A missing key is reworded to tell the caller the key must be created first,
                    // because Decrypt never creates one.
                    if (IsKeyMissingResult(keyStoreError))
                    {
                        return EncryptionErrorCodeExtension.Encryption(ErrorCodes.Get()).KEY_NOT_FOUND
                            .GetAPIResult($"Key '{keyName}' not found. Save a password first to create the encryption key.");
                    }

                    return keyStoreError;
                }

                if (header == null)
                {
                    return EncryptionErrorCodeExtension.Encryption(ErrorCodes.Get()).KEY_NOT_FOUND.GetAPIResult($"Key '{keyName}' not found.");
                }
                var iv = Convert.FromBase64String(header.IV);
                // Unwrap AES key with RSA
                var wrappedAesKey = Convert.FromBase64String(header.EncryptedAESKey);
                var privateBytes = Convert.FromBase64String(header.RSAPrivateKey);
                byte[] aesKeyBytes;
                using (var rsa = RSA.Create())
                {
                    rsa.ImportPkcs8PrivateKey(privateBytes, out _);
                    aesKeyBytes = rsa.Decrypt(wrappedAesKey, RSAEncryptionPadding.OaepSHA256);
                }
                // Non-Base64 input throws here and ends in the generic error result.
                byte[] encryptedBytes = Convert.FromBase64String(encryptedText);

                using var aes = Aes.Create();
                aes.Key = aesKeyBytes;
                aes.IV = iv;
                using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                // Final Block Transformation (Decryption + Unpadding)
                byte[] decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);

                // The decrypted bytes are read as UTF-8, matching the encoding used by Encrypt.
                return EncryptionSuccessCodeExtension.Encryption(SuccessCodes.Get()).DATA_DECRYPTED.GetAPIResult(Encoding.UTF8.GetString(decryptedBytes));
            }
            catch (TalteRexException ex)
            {
                _logger.LogError(ex.Message);
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                // A wrong key, a wrong IV or truncated ciphertext usually fails during unpadding
                // and lands here.
                _logger.LogError(ex, "Decryption failed");
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, ex.Message);
            }
        }

        /// <summary>
        /// Only an existing key can be rotated: a store error or an absent key stops before
        /// CreateKey runs.
        /// </summary>
        public async Task<APIResult> RotateKey(string keyId, CancellationToken ct = default)
        {
            try
            {
                (var header, var keyStoreError) = await GetKeyFromKeyStore(keyId);
                if (keyStoreError != null)
                {
                    return keyStoreError;
                }

                if (header == null)
                {
                    return EncryptionErrorCodeExtension.Encryption(ErrorCodes.Get()).KEY_NOT_FOUND.GetAPIResult($"Key '{keyId}' not found.");
                }

                // The new key replaces the one kept under the same name.
                var createResult = await CreateKey(keyId);
                // On success the result reports KEY_CREATED with the key name, not the SaveKey
                // result itself.
                return createResult.Success ? EncryptionSuccessCodeExtension.Encryption(SuccessCodes.Get()).KEY_CREATED.GetAPIResult(keyId) : createResult;
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, ex.Message);
            }
        }

        /// <summary>
        /// Always throws NotSupportedException; this provider offers no hashing.
        /// </summary>
        public APIResult Hash(string text, Dictionary<string, object>? options = null)
        {
            throw new NotSupportedException("Hashing is not supported by this encryption plugin.");
        }

        /// <summary>
        /// Always throws NotSupportedException, just as Hash does.
        /// </summary>
        public APIResult Validate(string text, string hash, Dictionary<string, object>? options = null)
        {
            throw new NotSupportedException("Hash validation is not supported by this encryption plugin.");
        }
    }
}
