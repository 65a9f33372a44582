/*
 * User record carried by the create-user and update-user requests. Every field except
 * EmailVerified and RoleIds is nullable, and RoleIds starts as an empty list, never null.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class IdentityAuthenticationPluginUser
    {
        public string? Username { get; set; }
        public string? Fullname { get; set; }
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? Address { get; set; }
        public bool EmailVerified { get; set; }
        public string? Phone { get; set; }
        public Guid? Id { get; set; }
        public Guid? Photo { get; set; }
        public List<Guid> RoleIds { get; set; } = new List<Guid>();
    }
}
