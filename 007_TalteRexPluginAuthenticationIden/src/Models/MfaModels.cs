/*
 * Two-factor request bodies: login verification with a challenge token and code, setup
 * confirmation, and disabling with a password and an optional code.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;

public class MfaVerifyLoginModel
{
    public string ChallengeToken { get; set; } = "";
    public string Code { get; set; } = "";
}

public class MfaConfirmSetupModel
{
    public string Code { get; set; } = "";
}

public class MfaDisableModel
{
    public string Password { get; set; } = "";
    public string? Code { get; set; }
}
