using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.Secrets;

/// <summary>
/// Typed secrets contract in which a secret is addressed by a component code plus a key.
/// GetSecretsByCode takes only the component code.
/// </summary>
public interface ISecretsProviderPlugin
{
    Task<APIResult> GetSecret(string componentCode, string key);
    Task<APIResult> GetSecretsByCode(string componentCode);
    Task<APIResult> SetSecret(string componentCode, string key, string value);
    Task<APIResult> DeleteSecret(string componentCode, string key);
}
