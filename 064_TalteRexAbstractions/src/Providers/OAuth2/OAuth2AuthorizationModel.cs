/*
 * Wraps an authorization request and creates it non-null.
 */
namespace TalteRex.Abstractions.Providers.OAuth2
{
    public class OAuth2AuthorizationModel
    {
        public OAuth2AuthorizationRequest Request { get; set; } = new OAuth2AuthorizationRequest();
    }
}
