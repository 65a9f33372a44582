/*
 * Token type names held as fixed text values. Unlike const fields, static readonly strings are
 * read at run time, so callers see a changed value without being recompiled. The public
 * constructor builds an instance that holds no state.
 */
namespace TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Core;

public class TalteRexTokenTypesConstant
{
  public TalteRexTokenTypesConstant() { }

  public static readonly string RefreshToken = $"REFRESH_TOKEN";
  public readonly static string ResetPasswordToken = $"RESET_PASSWORD_TOKEN";
  public readonly static string VerificationToken = $"VERIFICATION_TOKEN";
  public readonly static string ChangeEmailToken = $"CHANGE_EMAIL_TOKEN";
  public readonly static string MfaChallengeToken = $"MFA_CHALLENGE_TOKEN";
  public readonly static string LinkIdentityToken = $"LINK_IDENTITY_TOKEN";
}
