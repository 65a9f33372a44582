/*
 * Request body naming the session to revoke; the id may be null.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;


public class RevokeSessionModel
{
    public string? SessionId { get; set; }
}
