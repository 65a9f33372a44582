namespace TalteRex.Abstractions.Providers.OAuth2;

/// <summary>
/// Constants for the authentication scheme used once the OAuth2 provider
/// validates a token and populates the user's claims principal.
/// </summary>
public static class OAuth2AuthConstants
{
    /// <summary>
    /// The <c>AuthenticationType</c> string attached to the identity created
    /// when an OAuth2 access token is successfully validated.
    /// </summary>
    public const string AuthenticationType = "OAuth2";

    /// <summary>Claim type that distinguishes which authentication scheme issued the session.</summary>
    public const string TokenSourceClaim = "TokenSource";

    /// <summary>Claim value for <see cref="TokenSourceClaim"/> when the session was created via OAuth2.</summary>
    public const string TokenSourceOAuth2 = "oauth2";

    /// <summary>Claim type used to persist the OAuth2 scopes recorded against the access token.</summary>
    public const string ScopeClaim = "Scope";
}
