namespace TalteRex.App.Nexus.Models;

public class GetMessagesModel
{
    public Guid ChannelId { get; set; }

    public DateTime? Before { get; set; }

    public int? Limit { get; set; }
}

public class SendMessageModel
{
    public Guid ChannelId { get; set; }

    public string Body { get; set; } = "";

    public string? ClientId { get; set; }

    public Guid? ParentId { get; set; }

    public List<AttachmentDto>? Attachments { get; set; }
}

public class GetThreadModel
{
    public Guid MessageId { get; set; }
}

public class ToggleReactionModel
{
    public Guid MessageId { get; set; }

    public string Emoji { get; set; } = "";
}

public class EditMessageModel
{
    public Guid MessageId { get; set; }

    public string Body { get; set; } = "";
}

public class MessageIdModel
{
    public Guid MessageId { get; set; }
}

public class SearchPeopleModel
{
    public string Query { get; set; } = "";

    public int? Limit { get; set; }
}

public class TogglePinModel
{
    public Guid MessageId { get; set; }
}

public class NotifyTypingModel
{
    public Guid ChannelId { get; set; }

    public Guid? ParentId { get; set; }
}

public class SearchMessagesModel
{
    public string Query { get; set; } = "";

    public Guid? ChannelId { get; set; }

    public int? Limit { get; set; }

    public Guid? AuthorId { get; set; }

    public List<string>? Has { get; set; }

    public DateTime? Before { get; set; }

    public DateTime? After { get; set; }

    public List<string>? Is { get; set; }
}

public class UserIdsModel
{
    public List<Guid> UserIds { get; set; } = new();
}

public class ChannelDto
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    public string Kind { get; set; } = "channel";

    /// <summary>
    /// Participants of a direct / group conversation.
    /// </summary>
    public List<ChannelMemberDto>? Participants { get; set; }

    public string? Description { get; set; }

    public string? Topic { get; set; }

    public bool IsPrivate { get; set; }

    public bool IsArchived { get; set; }

    public bool IsDefault { get; set; }

    public bool OwnersOnlyPost { get; set; }

    public bool AutoJoin { get; set; }

    /// <summary>"off" | "daily" | "weekly" | "monthly"</summary>
    public string? DigestPeriod { get; set; }

    public int RetentionDays { get; set; }

    public Guid? CreatedBy { get; set; }

    public DateTime? CreatedOn { get; set; }

    public List<ChannelLinkDto> Links { get; set; } = new();

    public DateTime? LastMessageAt { get; set; }

    public string? LastMessagePreview { get; set; }

    public Guid? LastMessageBy { get; set; }

    /// <summary>The current user's membership / per-channel pins.</summary>
    public bool IsMember { get; set; }

    public string? Role { get; set; }

    public bool IsStarred { get; set; }

    public bool IsMuted { get; set; }

    public string? Section { get; set; }

    /// <summary>The current user's notification level for this channel:
    /// "default" | "all" | "mentions" | "nothing".</summary>
    public string NotifyLevel { get; set; } = "default";

    public DateTime? LastReadAt { get; set; }

    public int UnreadCount { get; set; }
}

public class MessageDto
{
    public Guid Id { get; set; }

    public Guid ChannelId { get; set; }

    public Guid AuthorId { get; set; }

    public string AuthorName { get; set; } = "";

    public string? AuthorPhoto { get; set; }

    public string Body { get; set; } = "";

    public DateTime CreatedOn { get; set; }

    public DateTime? EditedAt { get; set; }

    public bool IsDeleted { get; set; }

    public string? ClientId { get; set; }

    public Guid? ParentId { get; set; }

    public int ReplyCount { get; set; }

    public DateTime? LastReplyAt { get; set; }

    public List<PersonRefDto> ReplyUsers { get; set; } = new();

    public bool IsPinned { get; set; }

    public Guid? PinnedBy { get; set; }

    public DateTime? PinnedAt { get; set; }

    public bool MentionsAll { get; set; }

    public bool MentionsHere { get; set; }

    public List<ReactionDto> Reactions { get; set; } = new();

    public List<Guid> Mentions { get; set; } = new();

    public List<AttachmentDto> Attachments { get; set; } = new();

    public PollDto? Poll { get; set; }

    public CardDto? Card { get; set; }

    public ChannelEventDto? Event { get; set; }

    /// <summary>The connector/app title when an app posted this message.
    /// Null for a regular user's message.</summary>
    public string? AppName { get; set; }

    /// <summary>The connector/app icon when an app posted this message.</summary>
    public string? AppIcon { get; set; }

    /// <summary>How many times this message has been edited (0 = never).</summary>
    public int EditCount { get; set; }

    /// <summary>The original message this was forwarded from, if any.</summary>
    public ForwardedFromDto? ForwardedFrom { get; set; }

    /// <summary>Whether the message is saved by the current user.</summary>
    public bool IsSaved { get; set; }

    /// <summary>True when the current user has hidden this message's link
    /// previews.</summary>
    public bool LinkPreviewsHidden { get; set; }
}

public class ReactionDto
{
    public string Emoji { get; set; } = "";

    public List<Guid> UserIds { get; set; } = new();

    public int Count => UserIds.Count;
}

/// <summary>The original message a forwarded Nexus message was copied from.</summary>
public class ForwardedFromDto
{
    public Guid MessageId { get; set; }

    public Guid ChannelId { get; set; }

    public string ChannelName { get; set; } = "";

    public bool IsDirect { get; set; }

    public Guid AuthorId { get; set; }

    public string AuthorName { get; set; } = "";

    public string Body { get; set; } = "";

    public List<AttachmentDto> Attachments { get; set; } = new();

    public DateTime CreatedOn { get; set; }
}

/// <summary>Forwards an existing message into another channel, with an
/// optional comment.</summary>
public class ForwardMessageModel
{
    public Guid MessageId { get; set; }

    public Guid ToChannelId { get; set; }

    public string? Comment { get; set; }
}

public class PersonRefDto
{
    public Guid UserId { get; set; }

    public string DisplayName { get; set; } = "";

    public string? Photo { get; set; }
}

public class ThreadDto
{
    public MessageDto Parent { get; set; } = new();

    public List<MessageDto> Replies { get; set; } = new();
}

public class MessagePageDto
{
    public List<MessageDto> Messages { get; set; } = new();

    public bool HasMore { get; set; }
}

public class NexusEventDto
{
    public Guid ChannelId { get; set; }

    public string Kind { get; set; } = "";

    public object? Data { get; set; }
}

public class ChannelEventDto
{
    public string Type { get; set; } = "";

    public Dictionary<string, string> Data { get; set; } = new();
}

public class UnreadConversationDto
{
    public Guid ChannelId { get; set; }

    public List<MessageDto> Messages { get; set; } = new();

    public bool HasMore { get; set; }

    public bool IsMuted { get; set; }
}

public class WorkspaceSettingsDto
{
    public bool IsAdmin { get; set; }

    public bool IsRoot { get; set; }

    public int RetentionDays { get; set; }

    public List<int> RetentionChoices { get; set; } = new();

    public List<PersonRefDto> Admins { get; set; } = new();
}

public class AuditEntryDto
{
    public Guid Id { get; set; }

    public DateTime At { get; set; }

    public Guid? ActorId { get; set; }

    public string ActorName { get; set; } = "";

    public Guid? ChannelId { get; set; }

    public Guid? TargetUserId { get; set; }

    public string TargetName { get; set; } = "";

    public string Action { get; set; } = "";

    public Dictionary<string, string> Details { get; set; } = new();
}

public class AuditPageDto
{
    public List<AuditEntryDto> Entries { get; set; } = new();

    public bool HasMore { get; set; }
}

public class AskNexusDto
{
    /// <summary>The synthesized answer (prose with inline [n] markers),
    /// or null when no answer is available -- the caller then shows
    /// `Sources` on their own.</summary>
    public string? Answer { get; set; }

    /// <summary>The messages the answer draws on.</summary>
    public List<AskSourceDto> Sources { get; set; } = new();
}

public class AskSourceDto
{
    /// <summary>1-based index, matches the [n] markers the answer uses.</summary>
    public int Number { get; set; }

    public string ChannelName { get; set; } = "";

    public MessageDto Message { get; set; } = new();
}

public class ListDto
{
    public Guid Id { get; set; }

    public Guid ChannelId { get; set; }

    public string Title { get; set; } = "";

    public Guid? CreatedBy { get; set; }

    public DateTime? CreatedOn { get; set; }

    /// <summary>The list's column schema.</summary>
    public List<ListColumnDto> Columns { get; set; } = new();

    /// <summary>Total non-deleted items.</summary>
    public int ItemCount { get; set; }

    /// <summary>Items marked done.</summary>
    public int DoneCount { get; set; }
}

public class UploadAttachmentModel
{
    public Guid ChannelId { get; set; }
}

public class UserStatusDto
{
    public Guid UserId { get; set; }

    public string? Emoji { get; set; }

    public string? Text { get; set; }

    public DateTime? ExpiresAt { get; set; }

    public bool Away { get; set; }

    /// <summary>When do-not-disturb ends, in UTC.</summary>
    public DateTime? DndUntil { get; set; }

    /// <summary>A weekly recurring do-not-disturb window start, e.g. "22:00".</summary>
    public string? DndStart { get; set; }

    public string? DndEnd { get; set; }

    /// <summary>IANA tz id the weekly window is in, e.g. "America/New_York".</summary>
    public string? DndTimeZone { get; set; }

    /// <summary>Days of week the weekly window applies to, 0=Sunday..6=Saturday.</summary>
    public List<int>? DndDays { get; set; }

    /// <summary>Whether do-not-disturb is currently in effect.</summary>
    public bool DndActive { get; set; }
}

public class SetDndModel
{
    /// <summary>One-off do-not-disturb end time.</summary>
    public DateTime? Until { get; set; }

    /// <summary>Weekly recurring do-not-disturb window start, e.g. "22:00".</summary>
    public string? Start { get; set; }

    public string? End { get; set; }

    public List<int>? Days { get; set; }

    public string? TimeZone { get; set; }
}

/// <summary>Sets (or clears, with "") this member's custom section for a
/// channel.</summary>
public class SetChannelSectionModel
{
    public Guid ChannelId { get; set; }

    public string? Section { get; set; }
}

public class RenameSectionModel
{
    public string From { get; set; } = "";

    public string? To { get; set; }
}

/// <summary>Sets (or clears, with null) a personal reminder on one of the
/// caller's own saved items.</summary>
public class SetReminderModel
{
    public Guid MessageId { get; set; }

    public DateTime? RemindAt { get; set; }
}

/// <summary>Sets a personal reminder with its own text.</summary>
public class RemindMeModel
{
    public DateTime RemindAt { get; set; }

    /// <summary>What the reminder is about.</summary>
    public string Text { get; set; } = "";
}

/// <summary>Sets the caller's per-channel notification level: "all",
/// "mentions", "nothing", or "default".</summary>
public class SetChannelNotifyModel
{
    public Guid ChannelId { get; set; }

    public string Level { get; set; } = "default";
}

/// <summary>Sets/clears the caller's own manual status.</summary>
public class SetMyStatusModel
{
    public string? Emoji { get; set; }

    public string? Text { get; set; }

    public DateTime? ExpiresAt { get; set; }

    public bool Away { get; set; }
}

public class UserIdModel
{
    public Guid UserId { get; set; }
}

public class PresenceDto
{
    public List<Guid> Online { get; set; } = new();

    public List<UserStatusDto> Statuses { get; set; } = new();
}

public class SavedItemDto
{
    public Guid SavedId { get; set; }

    public MessageDto Message { get; set; } = new();

    public DateTime SavedOn { get; set; }

    /// <summary>When this entry's reminder fires; null = no reminder set.</summary>
    public DateTime? RemindAt { get; set; }

    public bool Reminded { get; set; }
}

public class PollDto
{
    public string Question { get; set; } = "";

    public bool Multiple { get; set; }

    public bool Anonymous { get; set; }

    public DateTime? ClosesAt { get; set; }

    public bool Closed { get; set; }

    public List<PollOptionDto> Options { get; set; } = new();

    public int TotalVoters { get; set; }

    /// <summary>Option ids the requesting user has voted for.</summary>
    public List<string>? MyVotes { get; set; }
}

public class CreatePollModel
{
    public Guid ChannelId { get; set; }

    public string? ClientId { get; set; }

    public string Question { get; set; } = "";

    public List<string>? Options { get; set; }

    public bool Multiple { get; set; }

    public bool Anonymous { get; set; }

    public DateTime? ClosesAt { get; set; }
}

public class VotePollModel
{
    public Guid MessageId { get; set; }

    public List<string>? OptionIds { get; set; }
}

public class ScheduleMessageModel
{
    public Guid ChannelId { get; set; }

    public string Body { get; set; } = "";

    public Guid? ParentId { get; set; }

    public List<AttachmentDto>? Attachments { get; set; }

    public DateTime? SendAt { get; set; }
}

public class GetScheduledModel
{
    public Guid? ChannelId { get; set; }
}

public class RescheduleMessageModel
{
    public Guid Id { get; set; }

    public DateTime? SendAt { get; set; }
}

public class ScheduledIdModel
{
    public Guid Id { get; set; }
}

public class ScheduledMessageDto
{
    public Guid Id { get; set; }

    public Guid ChannelId { get; set; }

    public string Body { get; set; } = "";

    public Guid? ParentId { get; set; }

    public List<AttachmentDto> Attachments { get; set; } = new();

    public DateTime SendAt { get; set; }

    public bool Failed { get; set; }

    public string? Error { get; set; }
}
