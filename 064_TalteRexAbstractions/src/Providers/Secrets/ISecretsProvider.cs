/*
 * Declares getting a secret, getting secrets by code, setting a secret and deleting a secret, each
 * taking one untyped object and returning an APIResult.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.Secrets;

public interface ISecretsProvider
{
    Task<APIResult> GetSecret(object obj);
    Task<APIResult> GetSecretsByCode(object obj);
    Task<APIResult> SetSecret(object obj);
    Task<APIResult> DeleteSecret(object obj);
}
