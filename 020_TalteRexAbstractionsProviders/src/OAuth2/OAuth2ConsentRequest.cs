/*
 * Carries consent parameters under their wire names, a subset of OAuth2AuthorizationRequest's
 * fields, all of them nullable.
 */
namespace TalteRex.Abstractions.Providers.OAuth2;

public class OAuth2ConsentRequest
{
    public string? client_id { get; set; }
    public string? redirect_uri { get; set; }
    public string? scope { get; set; }
    public string? response_type { get; set; }
    public string? state { get; set; }
    public string? request_token { get; set; }
}
