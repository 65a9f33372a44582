/*
 * Request to store a value under a key for a component; the strings default to empty, not null.
 */
namespace TalteRex.Abstractions.Providers.Secrets;

public class SetSecretRequestModel
{
    public string? Plugin { get; set; }
    public string ComponentCode { get; set; } = "";
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
