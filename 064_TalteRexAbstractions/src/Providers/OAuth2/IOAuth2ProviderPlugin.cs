/*
 * Typed OAuth2 backend contract: the authorization-flow steps take an OAuth2AuthorizationRequest
 * and Token takes an OAuth2TokenRequest. A second group manages clients, scopes and policies
 * through untyped object arguments, and results come back as APIResult.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.OAuth2;

public interface IOAuth2ProviderPlugin
{
    Task<APIResult> GetOpenIdConfiguration();
    Task<APIResult> Authorize(OAuth2AuthorizationRequest parameters);
    Task<APIResult> Login(OAuth2AuthorizationRequest parameters);
    Task<APIResult> SignUp(OAuth2AuthorizationRequest parameters);
    Task<APIResult> Authenticate(OAuth2AuthorizationRequest parameters);
    Task<APIResult> Consent(OAuth2AuthorizationRequest parameters);
    Task<APIResult> Token(OAuth2TokenRequest parameters);
    Task<APIResult> GetUserInfo();
    Task<APIResult> Logout();
    /// <summary>
    /// Requested scopes come in as one string, not as a parsed collection.
    /// </summary>
    Task<APIResult> GetUserScopes(string requestedScopes);
    Task<APIResult> ParamsValidation(OAuth2AuthorizationRequest parameters);
    /// <summary>
    /// Unlike every other member here, this is synchronous and returns the APIResult directly.
    /// </summary>
    APIResult GetSupportedClaims();
    Task<APIResult> GetClient(object obj);
    Task<APIResult> UpdateClient(object obj);
    Task<APIResult> DeleteClient(object obj);
    Task<APIResult> GetClients(object obj);
    Task<APIResult> GetScopes(object obj);
    Task<APIResult> AddScope(object obj);
    Task<APIResult> UpdateScope(object obj);
    Task<APIResult> DeleteScope(object obj);
    Task<APIResult> GetPolicies();
    Task<APIResult> GetPolicyAttributeTypes();
    Task<APIResult> GetPolicyAttributes(object obj);
    /// <summary>
    /// Takes the raw token string, whereas IOAuth2Provider.VerifyJWTToken takes an object.
    /// </summary>
    Task<APIResult> VerifyJWTToken(string token);
}
