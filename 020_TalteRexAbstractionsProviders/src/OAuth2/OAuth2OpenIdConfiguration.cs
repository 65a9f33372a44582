/*
 * Holds an OpenID Connect discovery document in PascalCase properties: the issuer, endpoint URLs,
 * the JWKS location, and lists of supported response types, subject types, signing algorithms,
 * scopes, client auth methods, claims, code challenge methods and grant types. Every member is
 * nullable, so a list that was never set is null rather than empty.
 */
namespace TalteRex.Abstractions.Providers.OAuth2;

public class OAuth2OpenIdConfiguration
{
    public string? Issuer { get; set; }
    public string? AuthorizationEndpoint { get; set; }
    public string? DeviceAuthorizationEndpoint { get; set; }
    public string? TokenEndpoint { get; set; }
    public string? UserinfoEndpoint { get; set; }
    public string? RevocationEndpoint { get; set; }
    public string? JwksUri { get; set; }
    public List<string>? ResponseTypesSupported { get; set; }
    public List<string>? SubjectTypesSupported { get; set; }
    public List<string>? IdTokenSigningAlgValuesSupported { get; set; }
    public List<string>? ScopesSupported { get; set; }
    public List<string>? TokenEndpointAuthMethodsSupported { get; set; }
    public List<string>? ClaimsSupported { get; set; }
    public List<string>? CodeChallengeMethodsSupported { get; set; }
    public List<string>? GrantTypesSupported { get; set; }
}
