/*
 * Holds the hybrid scheme's JSON payload. Build base64-encodes the IV and the RSA-wrapped AES key
 * and stores both PEM keys unchanged. Serialize writes the model as indented JSON under the fixed
 * property names, and Deserialize reads that text back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalteRex.Plugin.Encryption.AESRSA.Models;

public class AESRSAPayloadModel
{
    [JsonPropertyName("IV")]
    public string IV { get; set; } = "";

    [JsonPropertyName("EncryptedAESKey")]
    public string EncryptedAESKey { get; set; } = "";

    [JsonPropertyName("RSAPublicKey")]
    public string RSAPublicKey { get; set; } = "";

    [JsonPropertyName("RSAPrivateKey")]
    public string RSAPrivateKey { get; set; } = "";

    public static AESRSAPayloadModel Build(byte[] iv, byte[] encryptedAesKey, string rsaPublicKeyPem, string rsaPrivateKeyPem)
    {
        return new AESRSAPayloadModel
        {
            IV = Convert.ToBase64String(iv),
            EncryptedAESKey = Convert.ToBase64String(encryptedAesKey),
            RSAPublicKey = rsaPublicKeyPem,
            RSAPrivateKey = rsaPrivateKeyPem
        };
    }

    public static string Serialize(AESRSAPayloadModel model)
    {
        return JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true });
    }

    public static AESRSAPayloadModel Deserialize(string json)
    {
        // A JSON null literal deserializes to null, so the fallback returns a model with every
        // field set to an empty string rather than returning null.
        return JsonSerializer.Deserialize<AESRSAPayloadModel>(json) ?? new AESRSAPayloadModel();
    }
}
