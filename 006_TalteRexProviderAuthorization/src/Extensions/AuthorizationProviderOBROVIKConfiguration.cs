/*
 * Supplies the configuration key for the default authorization plugin through
 * Provider().Authorization(); each call builds a new holder object.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Authorization.Extensions
{
    public class AuthorizationProviderOBROVIKConfiguration
    {
        public string AuthorizationProviderDefaultPlugin = "OBROVIK_PROVIDER_AUTHORIZATION_DEFAULT_PLUGIN";
    }

    public static class AuthorizationProviderOBROVIKConfigurationExtension
    {
        public static AuthorizationProviderOBROVIKConfiguration Authorization(this ProviderOBROVIKConfiguration ev)
        {
            return new AuthorizationProviderOBROVIKConfiguration();
        }
    }
}
