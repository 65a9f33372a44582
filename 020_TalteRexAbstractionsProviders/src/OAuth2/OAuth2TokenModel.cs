/*
 * Wraps a token request, defaulting Request to an empty one rather than null.
 */
namespace TalteRex.Abstractions.Providers.OAuth2;

public class OAuth2TokenModel
{
    public OAuth2TokenRequest Request { get; set; } = new();
}
