/*
 * Names the OAuth2 provider's actions as string keys, one per endpoint or step, such as authorize,
 * token, consent and JWT verification. Callers get them through the OAuth2() extension on
 * ProviderActions, which returns a new instance every time. The fields are plain instance fields
 * rather than constants, so each instance starts with these values and a change to one instance
 * does not reach the others.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.OAuth2
{
    public class OAuth2ProviderActions
    {
        public string GetOpenIdConfiguration = "OBROVIK_PROVIDER_OAUTH2_GET_OPENID_CONFIGURATION";
        public string GetUserInfo = "OBROVIK_PROVIDER_OAUTH2_GET_USER_INFO";
        public string GetSupportedClaims = "OBROVIK_PROVIDER_OAUTH2_GET_SUPPORTED_CLAIMS";
        public string Authorize = "OBROVIK_PROVIDER_OAUTH2_AUTHORIZE";
        public string Token = "OBROVIK_PROVIDER_OAUTH2_TOKEN";
        public string Login = "OBROVIK_PROVIDER_OAUTH2_LOGIN";
        public string Logout = "OBROVIK_PROVIDER_OAUTH2_LOGOUT";
        public string SignUp = "OBROVIK_PROVIDER_OAUTH2_SIGNUP";
        public string Consent = "OBROVIK_PROVIDER_OAUTH2_CONSENT";
        public string Authenticate = "OBROVIK_PROVIDER_OAUTH2_AUTHENTICATE";
        public string GetUserScopes = "OBROVIK_PROVIDER_OAUTH2_GET_USER_SCOPES";
        public string ParamsValidation = "OBROVIK_PROVIDER_OAUTH2_PARAMS_VALIDATION";
        public string VerifyJWTToken = "OBROVIK_PROVIDER_OAUTH2_VERIFY_JWT_TOKEN";
        public string AttachBearerPrincipal = "OBROVIK_PROVIDER_OAUTH2_ATTACH_BEARER_PRINCIPAL";
    }

    public static class OAuth2ProviderActionsExtension
    {
        /// <summary>
        /// The ProviderActions argument is never read; it only anchors the extension call.
        /// </summary>
        public static OAuth2ProviderActions OAuth2(this ProviderActions ev)
        {
            return new OAuth2ProviderActions();
        }
    }
}
