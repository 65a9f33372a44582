/*
 * Text to hash, with options that start as an empty dictionary.
 */
namespace TalteRex.Abstractions.Providers.Crypto;

public class HashRequestModel
{
    public string? Plugin { get; set; }
    public string Text { get; set; } = "";
    public Dictionary<string, object> Options { get; set; } = new Dictionary<string, object>();
}
