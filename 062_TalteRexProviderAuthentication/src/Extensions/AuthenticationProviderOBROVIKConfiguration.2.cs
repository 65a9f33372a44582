/*
 * Reaches authentication configuration keys through an extension method on
 * ProviderOBROVIKConfiguration, for example
 * config.Authentication().AuthenticationProviderDefaultPlugin.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Authentication.Extensions
{
    public class AuthenticationProviderOBROVIKConfiguration
    {
        public string AuthenticationProviderDefaultPlugin = "OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_PLUGIN";
        public string AuthenticationProviderAutoCleanOldSessionsCron = "OBROVIK_PROVIDER_AUTHENTICATION_AUTO_CLEAN_OLD_SESSIONS_CRON";
    }

    public static class AuthenticationProviderOBROVIKConfigurationExtension
    {
        /// <summary>
        /// The receiver is unused and each call returns a new instance, so changing a field on one
        /// result does not carry over to later calls.
        /// </summary>
        public static AuthenticationProviderOBROVIKConfiguration Authentication(this ProviderOBROVIKConfiguration ev)
        {
            return new AuthenticationProviderOBROVIKConfiguration();
        }
    }
}
