/*
 * Text to hash plus free-form options; Options starts as an empty dictionary, not null.
 */
namespace TalteRex.Abstractions.Providers.Hash;

public class HashRequestModel
{
    public string? Plugin { get; set; }
    public string Text { get; set; } = "";
    public Dictionary<string, object> Options { get; set; } = new Dictionary<string, object>();
}
