/*
 * Defines what an OAuth2 plugin implements: the authorization flow steps, which take typed request
 * models, and management calls for clients, scopes and policies. Every member returns APIResult.
 */
using TalteRex.Abstractions.Core;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Providers.OAuth2;

public interface IOAuth2ProviderPlugin
{
    #region Provider Interface Method
    Task<APIResult> GetOpenIdConfiguration();
    Task<APIResult> Authorize(OAuth2AuthorizationRequest parameters);
    Task<APIResult> Login(OAuth2AuthorizationRequest parameters);
    Task<APIResult> SignUp(OAuth2AuthorizationRequest parameters);
    // Note: OAuth2AuthorizationRequest contains already defined OAuth2 strings so it can also be used here
    Task<APIResult> Authenticate(OAuth2AuthorizationRequest parameters);
    Task<APIResult> Consent(OAuth2AuthorizationRequest parameters);
    Task<APIResult> Token(OAuth2TokenRequest parameters);
    Task<APIResult> GetUserInfo();
    Task<APIResult> Logout();
    Task<APIResult> GetUserScopes(string requestedScopes);
    Task<APIResult> ParamsValidation(OAuth2AuthorizationRequest parameters);
    /// <summary>
    /// This is the only synchronous member, so an implementation must build the claim list without
    /// awaiting.
    /// </summary>
    APIResult GetSupportedClaims();
    /// <summary>
    /// From here the management calls take object, which leaves the shape of the argument to each
    /// implementation.
    /// </summary>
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
    Task<APIResult> VerifyJWTToken(string token);

    #endregion
};
