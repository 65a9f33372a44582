/*
 * Carries a JWT string to verify, empty rather than null by default.
 */
namespace TalteRex.Abstractions.Providers.OAuth2;

public class OAuth2VerifyJWTTokenRequestModel
{
    public string Token { get; set; } = "";
}
