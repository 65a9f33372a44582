/*
 * The rows of the authentication collections that the plugin names columns of. Only the columns
 * the plugin reads by name are listed.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;

public class Organization
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public bool IsDefault { get; set; }
    public bool IsShadow { get; set; }
    public int OwnerCount { get; set; }
}

public class OrganizationMember
{
    public Guid Id { get; set; }
    public Guid Organization { get; set; }
    public Guid User { get; set; }
    public string Role { get; set; } = "";
    public DateTime? JoinedOn { get; set; }
}

public class Role
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Scope { get; set; } = "";
}

public class UserRole
{
    public Guid User { get; set; }
    public Guid Role { get; set; }
}

public class UserProfile
{
    public string? ThemeData { get; set; }
    public string? Shortcuts { get; set; }
    public Guid? CoverPhoto { get; set; }
    public string? GeneralInfo { get; set; }
    public string? UserInfo { get; set; }
    public string? WorkInfo { get; set; }
}

/// <summary>One member of an organization as its member list shows it.</summary>
public class OrganizationMemberSummary
{
    public Guid MembershipId { get; set; }
    public Guid UserId { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Photo { get; set; }
    public string Role { get; set; } = "";
    public DateTime? JoinedOn { get; set; }
    public bool IsOwner { get; set; }
    public List<Guid> RoleIds { get; set; } = new();
    public List<string> RoleNames { get; set; } = new();
}

/// <summary>What an invitation link shows before it is accepted.</summary>
public class OrganizationInvitationDetails
{
    public string OrganizationName { get; set; } = "";
    public string InvitedByName { get; set; } = "";
    public string MaskedEmail { get; set; } = "";
    public string Role { get; set; } = "";
    public DateTime ExpiresOn { get; set; }
    public bool AccountExists { get; set; }
}

/// <summary>The access manager's sync action reads no fields.</summary>
public class SyncOrganizationAdminSubjectRequest
{
}
