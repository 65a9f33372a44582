/*
 * One static dictionary, shared by every caller, maps the token-type claim kind to the name Typ.
 */
namespace TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Core;

public class TalteRexJWTClaims
{
  public TalteRexJWTClaims() { }

  public static Dictionary<JWTClaimTypes, string> Claims = new()
  {
    {
     JWTClaimTypes.TalteRexTokenType, $"Typ"
    }
  };

}
