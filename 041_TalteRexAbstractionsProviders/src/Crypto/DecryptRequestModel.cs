/*
 * Ciphertext plus the key name needed to decrypt it.
 */
namespace TalteRex.Abstractions.Providers.Crypto;

public class DecryptRequestModel
{
    public string? Plugin { get; set; }
    public string EncryptedText { get; set; } = "";
    public string KeyName { get; set; } = "";
}
