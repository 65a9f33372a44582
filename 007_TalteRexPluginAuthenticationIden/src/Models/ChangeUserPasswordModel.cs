/*
 * Request body for setting a new password on the user identified by Id.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;

public class ChangeUserPasswordModel
{
    public Guid Id { get; set; }
    public string? Password { get; set; }
}
