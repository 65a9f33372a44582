/*
 * Names the secrets actions for getting one secret, getting secrets by component code, setting a
 * secret and deleting one. The Secrets extension on ProviderActions exposes them as a new instance
 * per call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Secrets;
public class SecretsProviderActions {
    public string GetSecret = "OBROVIK_PROVIDER_SECRETS_GET_SECRET";
    public string GetSecretsByCode = "OBROVIK_PROVIDER_SECRETS_GET_SECRETS_BY_CODE";
    public string SetSecret = "OBROVIK_PROVIDER_SECRETS_SET_SECRET";
    public string DeleteSecret = "OBROVIK_PROVIDER_SECRETS_DELETE_SECRET";
}

public static class SecretsProviderActionsExtension {
    public static SecretsProviderActions Secrets(this ProviderActions ev) => new();
}
