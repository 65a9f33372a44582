/*
 * Text and the hash it must match; Options is null unless set.
 */
namespace TalteRex.Abstractions.Providers.Crypto;

public class HashValidateRequestModel
{
    public string? Plugin { get; set; }
    public string Text { get; set; } = "";
    public string Hash { get; set; } = "";
    public Dictionary<string, object>? Options { get; set; }
}
