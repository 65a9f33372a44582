/*
 * Holds the setting keys for the OAuth2 provider's display name and logo.
 */
namespace TalteRex.Abstractions.Providers.OAuth2
{
    public class OAuth2ProviderConstants
    {
        public const string AppName = "OBROVIK_PROVIDER_OAUTH2_DISPLAY_NAME";
        public const string AppLogo = "OBROVIK_PROVIDER_OAUTH2_LOGO";
    }
}
