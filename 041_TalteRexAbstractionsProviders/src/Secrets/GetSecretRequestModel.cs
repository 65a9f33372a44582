/*
 * Request for a single secret stored under a key within a component code.
 */
namespace TalteRex.Abstractions.Providers.Secrets;

public class GetSecretRequestModel
{
    public string? Plugin { get; set; }
    public string ComponentCode { get; set; } = "";
    public string Key { get; set; } = "";
}
