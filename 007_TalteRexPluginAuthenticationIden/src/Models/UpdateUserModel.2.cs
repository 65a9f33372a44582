/*
 * Request body that wraps the user record to update.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class UpdateUserModel
    {
        public IdentityAuthenticationPluginUser User { get; set; } = null!;
    }
}
