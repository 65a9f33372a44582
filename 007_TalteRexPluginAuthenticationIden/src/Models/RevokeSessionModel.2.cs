/*
 * Names the session to revoke by an optional string identifier.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class RevokeSessionModel
    {
        public string? SessionId { get; set; }
    }
}
