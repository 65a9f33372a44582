/*
 * Text with the hash to check it against; Options stays null unless set.
 */
namespace TalteRex.Abstractions.Providers.Hash;

public class HashValidateRequestModel
{
    public string? Plugin { get; set; }
    public string Text { get; set; } = "";
    public string Hash { get; set; } = "";
    public Dictionary<string, object>? Options { get; set; }
}
