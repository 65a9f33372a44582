/*
 * Ciphertext and the name of the key to decrypt it with.
 */
namespace TalteRex.Abstractions.Providers.Encryption;

public class DecryptRequestModel
{
    public string? Plugin { get; set; }
    public string EncryptedText { get; set; } = "";
    public string KeyName { get; set; } = "";
}
