/*
 * Holds an OpenID Connect ID token's claims, plus a few JWT header values, as nullable strings,
 * and maps them back to their short claim keys through ToJson.
 */
namespace TalteRex.Provider.OAuth2.Abstractions.Model.OAuth2
{
    public class OAuth2IdTokenClaims
    {
        // Non-user identity claims
        public string? Issuer { get; set; } // iss
        public string? Azp { get; set; } // azp
        public string? Audience { get; set; } // aud

        // User claims
        public string? Subject { get; set; } // sub
        public string? Domain { get; set; } // hd
        public string? Email { get; set; } // email
        public string? EmailVerified { get; set; } // email_verified

        // Token specific claims
        public string? AtHash { get; set; } // at_hash
        public string? IssuedAt { get; set; } // iat
        public string? ExpiresIn { get; set; } // exp
        public string? Algorithm { get; set; } // alg
        public string? PublicKeyId { get; set; } // kid
        public string? TokenType { get; set; } // typ

        /// <summary>
        /// Each value passes through as the stored string, so iat and exp stay text rather than
        /// numbers, and the returned object always has all thirteen members, including those that
        /// are null.
        /// </summary>
        public object ToJson()
        {
            return new
            {
                iss = Issuer,
                azp = Azp,
                aud = Audience,
                sub = Subject,
                hd = Domain,
                email = Email,
                email_verified = EmailVerified,
                at_hash = AtHash,
                iat = IssuedAt,
                exp = ExpiresIn,
                alg = Algorithm,
                kid = PublicKeyId,
                typ = TokenType
            };
        }
    }
}
