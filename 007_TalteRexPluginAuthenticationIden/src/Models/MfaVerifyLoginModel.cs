/*
 * Pairs an MFA challenge token with the code that answers it.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class MfaVerifyLoginModel
    {
        public string ChallengeToken { get; set; } = "";
        public string Code { get; set; } = "";
    }
}
