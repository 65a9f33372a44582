/*
 * Shapes the app's files name and no file defines: message attachments, channel participants,
 * list columns and items, poll options, group members, webhooks and workflows, the conversation
 * summary, the caller's profile, custom emoji and the plan.
 */
namespace TalteRex.App.Nexus.Models;

/// <summary>A file held in the media manager and attached to a message.</summary>
public class AttachmentDto
{
    public Guid MediaId { get; set; }
    public string Name { get; set; } = "";
    public string? ContentType { get; set; }
    public long Size { get; set; }
    public string? Url { get; set; }
}

public class ChannelMemberDto
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Photo { get; set; }
    public string Role { get; set; } = "member";
    public DateTime? JoinedOn { get; set; }
}

public class GroupMemberDto
{
    public Guid UserId { get; set; }
    public string DisplayName { get; set; } = "";
    public string? Photo { get; set; }
}

public class PollOptionDto
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public int Votes { get; set; }
    /// <summary>Who voted for the option; null on an anonymous poll.</summary>
    public List<Guid>? VoterIds { get; set; }
}

public class ListColumnDto
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"text" | "check" | "date" | "person" | "select".</summary>
    public string Type { get; set; } = "text";
    public List<string>? Options { get; set; }
}

public class ListItemDto
{
    public Guid Id { get; set; }
    public Guid ListId { get; set; }
    public Dictionary<string, string> Values { get; set; } = new();
    public int Position { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTime? CreatedOn { get; set; }
}

public class WebhookDto
{
    public Guid Id { get; set; }
    public Guid ChannelId { get; set; }
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public bool IsEnabled { get; set; }
    /// <summary>Shown to the webhook's managers only, to build the posting URL.</summary>
    public string? Secret { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public Guid? CreatedBy { get; set; }
}

public class WorkflowConfigDto
{
    public List<string> Keywords { get; set; } = new();
    public string Emoji { get; set; } = "";
    public string Frequency { get; set; } = "daily";
    public int Day { get; set; }
    public string Time { get; set; } = "09:00";
    public string TimeZone { get; set; } = "UTC";
    public string SendAs { get; set; } = "channel";
    public Guid? TargetChannelId { get; set; }
}

public class WorkflowDto
{
    public Guid Id { get; set; }
    public Guid ChannelId { get; set; }
    public string Name { get; set; } = "";
    public string Trigger { get; set; } = "";
    public string Text { get; set; } = "";
    public bool IsEnabled { get; set; }
    public WorkflowConfigDto Config { get; set; } = new();
    public DateTime? NextRunAt { get; set; }
    public DateTime? LastRunAt { get; set; }
    public int RunCount { get; set; }
}

public class ConversationSummaryDto
{
    /// <summary>Whether summaries can be made on this server (the LLM provider is installed).</summary>
    public bool Available { get; set; }
    public string? Summary { get; set; }
    public int MessageCount { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}

public class MeDto
{
    public Guid Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Photo { get; set; }
    public bool IsAdmin { get; set; }
    public UserStatusDto? Status { get; set; }
}

public class ProfileDto
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Photo { get; set; }
    public bool Online { get; set; }
    public UserStatusDto? Status { get; set; }
    /// <summary>Channels the caller and this person share.</summary>
    public List<Guid> SharedChannelIds { get; set; } = new();
}

public class CustomEmojiDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Url { get; set; }
    public Guid? CreatedBy { get; set; }
}

public class PlanDto
{
    public string Tier { get; set; } = "";
    public Constants.NexusPlanLimits Limits { get; set; } = new();
}

public class PushSubscriptionModel
{
    public string Endpoint { get; set; } = "";
    public string? P256dh { get; set; }
    public string? Auth { get; set; }
}

public class ReminderDto
{
    public Guid Id { get; set; }
    public Guid? MessageId { get; set; }
    public string Text { get; set; } = "";
    public DateTime RemindAt { get; set; }
}
