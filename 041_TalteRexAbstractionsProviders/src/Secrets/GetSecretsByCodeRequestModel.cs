/*
 * Request for every secret under one component code, with no key to narrow it.
 */
namespace TalteRex.Abstractions.Providers.Secrets;

public class GetSecretsByCodeRequestModel
{
    public string? Plugin { get; set; }
    public string ComponentCode { get; set; } = "";
}
