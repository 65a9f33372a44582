/*
 * Declares OAuth2/OpenID Connect operations as awaitable APIResult calls: operations that carry a
 * request take an untyped object, while discovery, supported claims, user info and logout take no
 * argument.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.OAuth2;

public interface IOAuth2Provider
{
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
}
