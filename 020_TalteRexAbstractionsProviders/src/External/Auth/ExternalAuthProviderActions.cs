/*
 * Names the external sign-in actions as writable instance strings, reached through an ExternalAuth
 * extension on ProviderActions that ignores its receiver and returns a new instance per call; the
 * names match IExternalAuthProvider's methods.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.External.Auth
{
    public class ExternalAuthProviderActions
    {
        public string Authenticate = "OBROVIK_PROVIDER_EXTERNAL_AUTHENTICATE";
        public string Login = "OBROVIK_PROVIDER_EXTERNAL_LOGIN";
        public string GetProviders = "OBROVIK_PROVIDER_EXTERNAL_AUTH_GET_PROVIDERS";
    }

    public static class ExternalAuthProviderActionsExtension
    {
        public static ExternalAuthProviderActions ExternalAuth(this ProviderActions ev)
        {
            return new ExternalAuthProviderActions();
        }
    }
}
