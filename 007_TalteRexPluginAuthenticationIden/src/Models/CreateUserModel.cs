/*
 * Request body for creating a user, wrapping the full user record.
 */
using TalteRex.Plugin.Authentication.Identity;

namespace TalteRex.Plugin.Authentication.Identity.Models;
public class CreateUserModel
{
    public IdentityAuthenticationPluginUser? User { get; set; }
}
