/*
 * Adds an ExternalAuth() step to the provider configuration chain; it ignores the receiver and
 * each call returns a fresh key holder.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.External.Auth.Extensions
{
    public static class ExternalAuthProviderOBROVIKConfigurationExtension
    {
        public static ExternalAuthProviderOBROVIKConfiguration ExternalAuth(this ProviderOBROVIKConfiguration _)
        {
            return new ExternalAuthProviderOBROVIKConfiguration();
        }
    }
}
