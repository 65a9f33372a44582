/*
 * Request to delete one secret, addressed by component code and key.
 */
namespace TalteRex.Abstractions.Providers.Secrets;

public class DeleteSecretRequestModel
{
    public string? Plugin { get; set; }
    public string ComponentCode { get; set; } = "";
    public string Key { get; set; } = "";
}
