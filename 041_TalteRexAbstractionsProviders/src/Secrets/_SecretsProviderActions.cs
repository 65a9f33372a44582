/*
 * Supplies the action identifier strings for the secrets provider, reached through a Secrets()
 * extension on ProviderActions that builds a fresh instance on each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Secrets;

public class SecretsProviderActions
{
    public string GetSecret = "OBROVIK_PROVIDER_SECRETS_GET_SECRET";
    public string GetSecretsByCode = "OBROVIK_PROVIDER_SECRETS_GET_SECRETS_BY_CODE";
    public string SetSecret = "OBROVIK_PROVIDER_SECRETS_SET_SECRET";
    public string DeleteSecret = "OBROVIK_PROVIDER_SECRETS_DELETE_SECRET";
}

public static class SecretsProviderActionsExtension
{
    public static SecretsProviderActions Secrets(this ProviderActions ev) => new();
}
