/*
 * Typed string data with a creation time set to UTC now on construction.
 */
namespace TalteRex.Abstractions.Providers.Crypto;

public class CryptoPayload
{
    public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
    public string Type { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
