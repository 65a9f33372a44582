/*
 * Names the kinds of special-purpose token, such as refresh, password reset and MFA challenge. The
 * fields are static readonly rather than const, so their values are read at run time.
 */
namespace TalteRex.Abstractions.Providers.Authentication
{
    public class TalteRexTokenTypesConstant
    {
        public TalteRexTokenTypesConstant() { }

        public readonly static string RefreshToken = "REFRESH_TOKEN";
        public readonly static string ResetPasswordToken = "RESET_PASSWORD_TOKEN";
        public readonly static string VerificationToken = "VERIFICATION_TOKEN";
        public readonly static string ChangeEmailToken = "CHANGE_EMAIL_TOKEN";
        public readonly static string MfaChallengeToken = "MFA_CHALLENGE_TOKEN";
        public readonly static string LinkIdentityToken = "LINK_IDENTITY_TOKEN";
    }
}
