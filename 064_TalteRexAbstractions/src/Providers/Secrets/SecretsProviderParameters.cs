/*
 * Carries the arguments for secret lookups and deletion, where a secret is named by ComponentCode
 * and Key, both empty by default, with an optional Plugin; GetSecretsByCode drops the Key.
 */
namespace TalteRex.Abstractions.Providers.Secrets;

public class DeleteSecretRequestModel {
    public string? Plugin { get; set; }
    public string ComponentCode { get; set; } = "";
    public string Key { get; set; } = "";
}

public class GetSecretRequestModel {
    public string? Plugin { get; set; }
    public string ComponentCode { get; set; } = "";
    public string Key { get; set; } = "";
}

public class GetSecretsByCodeRequestModel
{
    public string? Plugin { get; set; }
    public string ComponentCode { get; set; } = "";
}
