namespace TalteRex.Abstractions.Providers.Authentication
{
    /// <summary>One claim of a token: the value of Attribute in Collection, issued as ClaimType.</summary>
    public class JWTClaim
    {
        public string Collection { get; set; } = "";
        public string Attribute { get; set; } = "";
        public JWTClaimTypes ClaimType { get; set; }
        public JWTClaimIncludeTypes IncludeAs { get; set; } = JWTClaimIncludeTypes.SingleValue;
    }

    public class JWTExpirationTime
    {
        public int Value { get; set; }
        public JWTExpirationTimeTypes TimeType { get; set; }
    }
}
