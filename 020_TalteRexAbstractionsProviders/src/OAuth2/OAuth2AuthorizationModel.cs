/*
 * Wraps an authorization request, defaulting Request to an empty one rather than null.
 */
namespace TalteRex.Abstractions.Providers.OAuth2;

public class OAuth2AuthorizationModel
{
    public OAuth2AuthorizationRequest Request { get; set; } = new();
}
