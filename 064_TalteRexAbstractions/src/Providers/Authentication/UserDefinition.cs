/*
 * Configuration bound from JSON that sets an expiration time and a list of claims for each JWT
 * kind: access, refresh, verify, forgot-password and change-email.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Providers.Authentication
{
    public class UserDefinition
    {

        /// <summary>
        /// JsonPropertyName fixes each JSON key to the PascalCase spelling, so a camelCase naming
        /// policy in the serializer options does not rename it; the same holds for every property
        /// below.
        /// </summary>
        [JsonPropertyName("JWT")]
        public JWTDefinition JWT { get; set; }
    }

    public class JWTDefinition
    {
        [JsonPropertyName("AccessJWTExpirationTime")]
        public JWTExpirationTime AccessJWTExpirationTime { get; set; }

        [JsonPropertyName("RefreshJWTExpirationTime")]
        public JWTExpirationTime RefreshJWTExpirationTime { get; set; }

        [JsonPropertyName("VerifyJWTExpirationTime")]
        public JWTExpirationTime VerifyJWTExpirationTime { get; set; }

        [JsonPropertyName("ForgotPasswordJWTExpirationTime")]
        public JWTExpirationTime ForgotPasswordJWTExpirationTime { get; set; }

        /// <summary>
        /// A claim list missing from the JSON stays null, since none of these properties has an
        /// initializer.
        /// </summary>
        [JsonPropertyName("AccessJWTClaims")]
        public List<JWTClaim> AccessJWTClaims { get; set; }

        [JsonPropertyName("RefreshJWTClaims")]
        public List<JWTClaim> RefreshJWTClaims { get; set; }

        [JsonPropertyName("VerifyJWTClaims")]
        public List<JWTClaim> VerifyJWTClaims { get; set; }

        [JsonPropertyName("ForgotPasswordJWTClaims")]
        public List<JWTClaim> ForgotPasswordJWTClaims { get; set; }

        [JsonPropertyName("ChangeEmailJWTClaims")]
        public List<JWTClaim> ChangeEmailJWTClaims { get; set; }

        [JsonPropertyName("ChangeEmailJWTExpirationTime")]
        public JWTExpirationTime ChangeEmailJWTExpirationTime { get; set; }
    }
}
