/*
 * Holds the sign-in module's settings as compile-time constants. The branding keys name settings
 * to look up. The two thresholds decide when access and refresh tokens are reissued. The cookie
 * domain values and the two environment variable names supply the auth cookie domain defaults.
 */
namespace TalteRex.Plugin.Authentication.Identity.Constants
{
    public class IdentityAuthenticationPluginConstants
    {
        /// <summary>
        /// These two are keys for looking up branding settings, not the brand name and logo
        /// themselves.
        /// </summary>
        public const string BrandName = "OBROVIK_BRANDING_NAME";
        public const string BrandLogo = "OBROVIK_BRANDING_LOGO";

        /// <summary>
        /// Re-issue the access-token cookie when the incoming access token's <c>exp</c>
        /// is within this many minutes of "now".
        /// </summary>
        public const double ACCESS_TOKEN_RENEW_THRESHOLD_MINUTES = 5;

        /// <summary>
        /// Re-issue the refresh-token DB row + cookie when less than this many minutes of
        /// refresh-token lifetime remain. (1440 = 1 day.)
        /// </summary>
        public const int REFRESH_TOKEN_RENEW_THRESHOLD_MINUTES = 1440;

        /// <summary>
        /// Production fallback for the auth cookie's <c>Domain</c> attribute.
        /// </summary>
        public const string AuthCookieDomainProduction = ".platform.example";

        /// <summary>
        /// Bare form of <see cref="AuthCookieDomainProduction"/>, without the leading dot.
        /// </summary>
        public const string AuthCookieDomainProductionBare = "platform.example";

        // === Tenant-host plumbing ===

        /// <summary>
        /// Env var that holds the cookie domain for this instance.
        /// </summary>
        public const string InstanceCustomCookieDomainEnv = "OBROVIK_INSTANCE_CUSTOM_COOKIE_DOMAIN";

        /// <summary>
        /// Env var that holds the URL where this instance is served.
        /// </summary>
        public const string BaseUrlEnv = "OBROVIK_BASE_URL";
    }
}
