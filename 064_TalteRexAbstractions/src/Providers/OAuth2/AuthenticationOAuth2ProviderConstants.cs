/*
 * Holds the setting keys for disabling sign-up, requiring email verification and choosing the
 * default role given on sign-up.
 */
namespace TalteRex.Abstractions.Providers.OAuth2
{
    public class AuthenticationOAuth2ProviderConstants
    {
        public const string DisableSignup = "OBROVIK_PROVIDER_AUTHENTICATION_DISABLE_SIGNUP";
        public const string EmailVerification = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION";
        public const string DefaultRoleOnSignup = "OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP";
    }
}
