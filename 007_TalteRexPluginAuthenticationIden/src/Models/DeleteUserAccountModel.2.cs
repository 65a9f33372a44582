/*
 * Carries a password for an account-deletion request, defaulting to an empty string.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class DeleteUserAccountModel
    {
        public string Password { get; set; } = "";
    }
}
