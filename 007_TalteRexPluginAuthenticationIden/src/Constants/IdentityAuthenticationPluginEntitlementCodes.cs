/*
 * Usage-limit codes for the sign-in module: one caps the user count, the other gates a custom auth
 * cookie domain.
 */
namespace TalteRex.Plugin.Authentication.Identity.Constants
{
    public class IdentityAuthenticationPluginEntitlementCodes
    {
        public const string MaxUsers = "OBROVIK_IDENTITY_MAX_USERS";

        /// <summary>
        /// Gate for the "use a custom auth cookie domain" feature.
        /// </summary>
        public const string CustomCookieDomainAllowed = "OBROVIK_CUSTOM_COOKIE_DOMAIN_ALLOWED";
    }
}
