/*
 * Request body for updating a user, wrapping the full user record.
 */
using TalteRex.Plugin.Authentication.Identity;

namespace TalteRex.Plugin.Authentication.Identity.Models;
public class UpdateUserModel
{
    public IdentityAuthenticationPluginUser? User { get; set; }
}
