/*
 * Read models returned to a caller: OrganizationSummary joins an organization's plan and billing
 * status with one user's standing in it, UserSummary gives a user's public details, and
 * GetUserOrganizationsModel names whose organizations to list.
 */
namespace TalteRex.Abstractions.Providers.Authentication
{
    /// <summary>An organization as one user sees it: the user's role and the role ids in force there.</summary>
    public class OrganizationSummary
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Slug { get; set; } = "";
        public string Role { get; set; } = "";
        public bool IsDefault { get; set; }
        public bool IsOwner { get; set; }
        public List<Guid> RoleIds { get; set; } = new();
        /// <summary>The instance-wide part of RoleIds.</summary>
        public List<Guid> InstanceRoleIds { get; set; } = new();
        public string Plan { get; set; } = "";
        /// <summary>
        /// Empty until filled; OrganizationPlanStatuses lists the values billing may be set to.
        /// </summary>
        public string PlanStatus { get; set; } = "";
        public bool OpenedAsAdministrator { get; set; }
        public bool IsShadow { get; set; }
    }

    public class UserSummary
    {
        public Guid Id { get; set; }
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Email { get; set; } = "";
        public string? Photo { get; set; }
    }

    public class GetUserOrganizationsModel
    {
        public Guid UserId { get; set; }
    }
}
