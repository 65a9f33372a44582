/*
 * Exposes the OAuth2 provider's operations, each async and returning an APIResult, most of them
 * taking an untyped argument. The methods match the OAuth2ProviderActions names one for one except
 * AttachBearerPrincipal, and typed counterparts sit on IOAuth2ProviderPlugin.
 */
using TalteRex.Abstractions.Core;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Providers.OAuth2;

public interface IOAuth2Provider
{
    #region Provider Interface Method
    Task<APIResult> GetOpenIdConfiguration();
    Task<APIResult> GetSupportedClaims();
    Task<APIResult> Authorize(object obj);
    Task<APIResult> Token(object obj);
    Task<APIResult> Login(object obj);
    Task<APIResult> SignUp(object obj);
    Task<APIResult> Consent(object obj);
    Task<APIResult> Authenticate(object obj);
    Task<APIResult> GetUserInfo();
    Task<APIResult> Logout();
    Task<APIResult> GetUserScopes(object obj);
    Task<APIResult> ParamsValidation(object obj);
    Task<APIResult> VerifyJWTToken(object obj);
    #endregion
};
