/*
 * Maps JWT claim types to claim name strings. The only entry names the token-type claim "Typ".
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Providers.Authentication
{
    public class TalteRexJWTClaims
    {
        public TalteRexJWTClaims() { }

        public static Dictionary<JWTClaimTypes, string> Claims = new()
        {
            { JWTClaimTypes.TalteRexTokenType, "Typ" }
        };
    }
}
