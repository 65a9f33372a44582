/*
 * Carries a requested scope string that is empty rather than null by default.
 */
namespace TalteRex.Abstractions.Providers.OAuth2;

public class OAuth2ScopeRequestModel
{
    public string RequestedScopes { get; set; } = "";
}
