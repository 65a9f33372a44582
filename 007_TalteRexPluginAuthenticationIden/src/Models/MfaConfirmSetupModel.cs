/*
 * Carries the code that confirms MFA setup, defaulting to an empty string.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class MfaConfirmSetupModel
    {
        public string Code { get; set; } = "";
    }
}
