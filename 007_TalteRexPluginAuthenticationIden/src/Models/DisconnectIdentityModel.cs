/*
 * Request to disconnect a linked identity provider, with an optional password and code.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;

public class DisconnectIdentityModel
{
    public string Provider { get; set; } = "";
    public string? Password { get; set; }
    public string? Code { get; set; }
}
