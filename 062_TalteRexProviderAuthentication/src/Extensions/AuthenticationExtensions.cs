/*
 * Holds the configuration key names that the authentication provider looks up. The fields contain
 * the names of the keys, not their values.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Authentication.Extensions
{
	public class AuthenticationProviderOBROVIKConfiguration
	{
		public string AuthenticationProviderDefaultPlugin = "OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_PLUGIN";
		public string AuthenticationProviderAutoCleanOldSessionsCron = "OBROVIK_PROVIDER_AUTHENTICATION_AUTO_CLEAN_OLD_SESSIONS_CRON";
		public string AuthenticationProviderUseExternal = "OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL";
		public string AuthenticationProviderUseExternalUrl = "OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL_URL";
		public string AuthenticationProviderDefaultRoleOnSignup = "OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP";
		public string AuthenticationProviderEmailVerification = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION";
		public string AuthenticationProviderDisableSignup = "OBROVIK_PROVIDER_AUTHENTICATION_DISABLE_SIGNUP";
		public string AuthenticationProviderDefaultOrganization = "OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ORGANIZATION";
	}

	public static class AuthenticationProviderOBROVIKConfigurationExtension
	{
		/// <summary>
		/// Each call builds a new instance that carries only the default key names, so changing a
		/// field on one instance does not affect later calls.
		/// </summary>
		public static AuthenticationProviderOBROVIKConfiguration Authentication(this ProviderOBROVIKConfiguration configuration)
		{
			return new AuthenticationProviderOBROVIKConfiguration
			{
			};
		}
	}
}
