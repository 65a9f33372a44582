/*
 * Carries token request parameters under their wire names, including code, refresh_token and
 * code_verifier, plus camel-case server and tokenEndpoint fields; every field is nullable.
 */
namespace TalteRex.Abstractions.Providers.OAuth2;

public class OAuth2TokenRequest
{
    public string? grant_type { get; set; }
    public string? code { get; set; }
    public string? refresh_token { get; set; }
    public string? client_id { get; set; }
    public string? server { get; set; }
    public string? tokenEndpoint { get; set; }
    public string? state { get; set; }
    public string? code_verifier { get; set; }
    public string? redirect_uri { get; set; }
}
