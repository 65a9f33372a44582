/*
 * Account-deletion request carrying a password, which defaults to empty rather than null.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;

public class DeleteUserAccountModel
{
    public string Password { get; set; } = "";
}
