/*
 * Request body that wraps the user record to create.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class CreateUserModel
    {
        public IdentityAuthenticationPluginUser User { get; set; } = null!;
    }
}
