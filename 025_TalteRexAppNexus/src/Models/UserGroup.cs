namespace TalteRex.App.Nexus.Models;

public class GroupDto
{
    public Guid Id { get; set; }
    /// <summary>Shared-namespace handle (quote-stripped, lowercased, spaces → underscores), e.g. "platform_eng".</summary>
    public string Handle { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>User ids of the members.</summary>
    public List<Guid> MemberIds { get; set; } = new List<Guid>();
    /// <summary>Members in MemberIds order.</summary>
    public List<GroupMemberDto> Members { get; set; } = new List<GroupMemberDto>();
    public Guid? CreatedBy { get; set; }
    public bool CanEdit { get; set; }
}

public class GroupIdModel
{
    public Guid GroupId { get; set; }
}
