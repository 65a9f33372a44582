/*
 * Request and response shapes for the authentication provider's organization actions: membership
 * checks, switching, creating and renaming, member roles and ownership, invitations, plan and
 * billing, shadow organizations, member import and system administrators. The classes carry data
 * only and check nothing themselves, so nullable members may arrive unset and whoever reads them
 * decides what a missing value means.
 */
namespace TalteRex.Abstractions.Providers.Authentication
{
    /// <summary>The plan statuses an organization's billing may be set to.</summary>
    public static class OrganizationPlanStatuses
    {
        public const string Active = "ACTIVE";
        public const string Grace = "GRACE";
        public const string Suspended = "SUSPENDED";
        /// <summary>
        /// All keeps the three statuses in the order Active, Grace, Suspended; Contains on it
        /// compares strings exactly, so "active" is not found.
        /// </summary>
        public static readonly IReadOnlyCollection<string> All = new[] { Active, Grace, Suspended };
    }

    public class IsOrganizationMemberModel
    {
        public Guid OrganizationId { get; set; }
        public Guid UserId { get; set; }
    }

    public class SwitchOrganizationModel
    {
        public Guid OrganizationId { get; set; }
    }

    public class CreateOrganizationModel
    {
        public string? Name { get; set; }
    }

    public class UpdateOrganizationModel
    {
        public string? Name { get; set; }
    }

    public class OrganizationMembershipModel
    {
        public Guid MembershipId { get; set; }
    }

    public class UpdateOrganizationMemberRoleModel
    {
        public Guid MembershipId { get; set; }
        public string? Role { get; set; }
    }

    public class UpdateOrganizationMemberRolesModel
    {
        public Guid MembershipId { get; set; }
        /// <summary>
        /// Unlike the single Role name above, this is a list of role ids; a null list and an empty
        /// one are different requests.
        /// </summary>
        public List<Guid>? RoleIds { get; set; }
    }

    public class SetOrganizationOwnerModel
    {
        public Guid MembershipId { get; set; }
        public bool IsOwner { get; set; }
    }

    public class InviteToOrganizationModel
    {
        public string? Email { get; set; }
        public string? Role { get; set; }
        /// <summary>
        /// An invitation can carry a role name and role ids together, the same pair
        /// OrganizationInvitationSummary reports back.
        /// </summary>
        public List<Guid>? RoleIds { get; set; }
    }

    public class OrganizationInvitationIdModel
    {
        public Guid InvitationId { get; set; }
    }

    public class OrganizationInvitationTokenModel
    {
        public string? Token { get; set; }
    }

    /// <summary>Names an invitation by its id or by the token sent in the mail.</summary>
    public class RespondToOrganizationInvitationModel
    {
        /// <summary>
        /// Both members are nullable so either one can be sent alone; nothing here says which is
        /// used when both are set.
        /// </summary>
        public Guid? InvitationId { get; set; }
        public string? Token { get; set; }
    }

    public class OrganizationInvitationSummary
    {
        public Guid Id { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Role { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so a summary built without role ids serializes as an empty
        /// array rather than null.
        /// </summary>
        public List<Guid> RoleIds { get; set; } = new();
        public string InvitedByName { get; set; } = "";
        public DateTime ExpiresOn { get; set; }
    }

    public class GetOrganizationPlanModel
    {
        public Guid OrganizationId { get; set; }
    }

    public class SetOrganizationPlanModel
    {
        public Guid OrganizationId { get; set; }
        public string? Plan { get; set; }
    }

    /// <summary>A partial billing update: a null member leaves that column as it is.</summary>
    public class SetOrganizationBillingModel
    {
        public Guid OrganizationId { get; set; }
        public string? Plan { get; set; }
        /// <summary>
        /// Any string fits here; OrganizationPlanStatuses lists the statuses billing may be set to.
        /// </summary>
        public string? PlanStatus { get; set; }
        public List<Guid>? RestrictedMembers { get; set; }
    }

    public class CreateShadowOrganizationModel
    {
        /// <summary>
        /// Unlike CreateOrganizationModel, the caller supplies the organization id as well as the
        /// name.
        /// </summary>
        public Guid OrganizationId { get; set; }
        public string? Name { get; set; }
    }

    public class ImportOrganizationMemberModel
    {
        public Guid OrganizationId { get; set; }
        public Guid UserId { get; set; }
        public string? Role { get; set; }
        public List<Guid>? RoleIds { get; set; }
    }

    public class SetSystemAdministratorModel
    {
        public Guid UserId { get; set; }
        public string? Email { get; set; }
        public bool IsAdministrator { get; set; }
    }
}
