/*
 * Typed map of string data with a creation time that defaults to UTC now at construction.
 */
namespace TalteRex.Abstractions.Providers.Encryption;

public class EncryptionPayload
{
    public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
    public string Type { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
