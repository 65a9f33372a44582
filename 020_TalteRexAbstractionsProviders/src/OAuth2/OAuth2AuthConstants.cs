/*
 * Constant strings compared against identity and claim data, so changing any value breaks matching
 * with previously issued tokens.
 */
namespace TalteRex.Abstractions.Providers.OAuth2;

public static class OAuth2AuthConstants
{
    public const string AuthenticationType = "OAuth2";
    public const string TokenSourceClaim = "TokenSource";
    public const string TokenSourceOAuth2 = "oauth2";
    public const string ScopeClaim = "Scope";
}
