/*
 * Carries OAuth2 authorization request parameters under their wire names. client_id, redirect_uri,
 * scope and response_type start empty; the other parameters start null.
 */
namespace TalteRex.Abstractions.Providers.OAuth2
{
    public class OAuth2AuthorizationRequest
    {
        public string state { get; set; }
        public string client_id { get; set; } = "";
        public string redirect_uri { get; set; } = "";
        public string scope { get; set; } = "";
        public string response_type { get; set; } = "";
        public string request_token { get; set; }
        public string access_type { get; set; }
        public string code_challenge { get; set; }
        public string code_challenge_method { get; set; }
    }
}
