namespace TalteRex.App.Nexus.Models;

#if false // repeat: the build takes these five from Models.cs
public class AddChannelLinkModel
{
    public Guid ChannelId { get; set; }
    public string Url { get; set; } = "";
    public string? Title { get; set; }
}

public class RemoveChannelLinkModel
{
    public Guid ChannelId { get; set; }
    public Guid LinkId { get; set; }
}

public class GetChannelsModel
{
    public bool IncludeBrowsable { get; set; }
}

public class CreateChannelModel
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Topic { get; set; }
    public bool IsPrivate { get; set; }
    public bool OwnersOnlyPost { get; set; }
    public bool AutoJoin { get; set; }
    public List<Guid>? MemberIds { get; set; }
}

public class UpdateChannelModel
{
    public Guid ChannelId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Topic { get; set; }
    public bool? OwnersOnlyPost { get; set; }
    public bool? AutoJoin { get; set; }
    public string? DigestPeriod { get; set; }
    public int? RetentionDays { get; set; }
}

#endif

public class ChannelIdModel
{
    public Guid ChannelId { get; set; }
}

public class SetChannelStarredModel
{
    public Guid ChannelId { get; set; }
    public bool IsStarred { get; set; }
}

public class ChannelMemberModel
{
    public Guid ChannelId { get; set; }
    public Guid UserId { get; set; }
}

public class SetMemberRoleModel
{
    public Guid ChannelId { get; set; }
    public Guid UserId { get; set; }
    public string Role { get; set; } = "";
}

public class OpenDirectMessageModel
{
    public List<Guid> UserIds { get; set; } = new List<Guid>();
}

public class RealtimeSubscribeModel
{
    public string Topic { get; set; } = "";
}

public class SetChannelMutedModel
{
    public Guid ChannelId { get; set; }
    public bool IsMuted { get; set; }
}

public class ExportChannelModel
{
    public Guid ChannelId { get; set; }
    public string? Format { get; set; }
}

public class SummarizeConversationModel
{
    public Guid ChannelId { get; set; }
    /// <summary>Summarize a single thread when set; the whole channel when null.</summary>
    public Guid? ParentId { get; set; }
    /// <summary>
    /// What to cover: a preset key the client ships ("1d", "7d", "since-last-read", ...) or a
    /// custom range the user typed ("2025-07-01", "2025-06-01 to 2025-09-15"). The server resolves
    /// it to a time window.
    /// </summary>
    public string? Range { get; set; }
    /// <summary>
    /// Pin the window start explicitly, bypassing the range resolver.
    /// </summary>
    public DateTime? Since { get; set; }
    /// <summary>
    /// Only threads with activity in the window.
    /// </summary>
    public bool RecentOnly { get; set; }
    /// <summary>
    /// BCP 47 language the answer is written in; null/empty → English.
    /// </summary>
    public string? Language { get; set; }
    /// <summary>
    /// Diagnose what a request would do without generating, without recording usage, and without
    /// saving the summary.
    /// </summary>
    public bool CheckOnly { get; set; }
}

public class UpdateWorkspaceSettingsModel
{
    public List<Guid>? AdminIds { get; set; }
    public int? RetentionDays { get; set; }
}

public class GetAuditLogModel
{
    /// <summary>Keyset cursor: only entries older than this; null for the first (newest) page.</summary>
    public DateTime? Before { get; set; }
    public string? Action { get; set; }
}
