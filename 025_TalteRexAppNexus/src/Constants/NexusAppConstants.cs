/*
 * Fixed bounds shared by Nexus features whatever the tier: text length caps, item count caps, page
 * sizes, time windows and media folder names. Several overlap per-tier fields in NexusPlans and
 * equal the PREMIUM figures there: MaxCanvasesPerChannel 20, MaxCanvasLength 200000,
 * MaxPollOptions 20, and MaxEditHistory 50 against EditHistoryVersions 50. Durations are static
 * readonly TimeSpan fields because a TimeSpan can't be declared const. The rest are const and get
 * copied into referencing code at build time.
 */
namespace TalteRex.App.Nexus.Constants;

/// <summary>
/// Shared bounds and identifiers for Nexus.
/// </summary>
public static class NexusAppConstants
{
    // Channels / groups / polls
    public const string DefaultChannelName = "general";
    public const string DefaultChannelDescription = "Workspace-wide announcements and conversation.";
    public const int MaxChannelNameLength = 80;
    public const int MaxChannelDescriptionLength = 1000;
    public const int MaxGroupNameLength = 80;
    public const int MaxSectionNameLength = 40;
    public const int MaxChannelLinks = 25;
    // Rich cards
    public const int MaxCardTitleLength = 200;
    public const int MaxCardFieldLength = 100;
    public const int MaxCardFields = 6;
    public const int MaxCardDataKeys = 20;
    public const int MaxCardDataValueLength = 2000;
    public const int MaxLinkTitleLength = 60;
    public const int MaxLinkUrlLength = 2000;
    // Canvases
    public const int MaxCanvasesPerChannel = 20;
    public const int MaxCanvasTitleLength = 80;
    public const int MaxCanvasBlocks = 2000;
    public const int MaxCanvasBlockLength = 10000;
    /// <summary>
    /// MaxCanvasBlocks × MaxCanvasBlockLength is 2000 × 10000 = 20,000,000, far above this figure.
    /// The block caps alone therefore don't bound a canvas, and this total is the tighter limit.
    /// </summary>
    public const int MaxCanvasLength = 200000;
    public const int MaxCanvasCommentLength = 4000;
    public const int MaxCommentsPerCanvas = 1000;
    public const int MaxCanvasReactionsPerBlock = 20;
    public static readonly TimeSpan CanvasVersionInterval = TimeSpan.FromMinutes(10);
    public const int MaxCanvasVersions = 100;
    public const int MaxWorkspaceCanvasTemplates = 100;
    public const int MaxCanvasTemplateNameLength = 60;
    public const int MaxCanvasTemplateDescriptionLength = 200;
    public const int MaxGroupMembers = 500;
    public const int MaxPollQuestionLength = 300;
    public const int MaxEditHistory = 50;
    public const int MaxPollOptions = 20;
    public const int MaxPollOptionLength = 100;
    public const int MaxChannelTopicLength = 250;
    // Messages
    public const int MaxMessageLength = 4000;
    public const int MessagePreviewLength = 140;
    public const int DefaultMessagePageSize = 50;
    public const int MaxMessagePageSize = 100;
    // Find people
    public const int MaxPeopleResults = 20;
    // Threads
    public const int MaxThreadReplies = 500;
    public const int ThreadReplyUsersShown = 3;
    // Reactions & emoji
    public const int MaxReactionsPerMessage = 20;
    public const int MaxEmojiLength = 40;
    public const int MaxCustomEmoji = 500;
    /// <summary>
    /// In kilobytes: 256 × 1024 = 262,144 bytes, using the same 1024 factor as MaxAttachmentBytes
    /// (25 × 1024 × 1024 = 26,214,400).
    /// </summary>
    public const int MaxCustomEmojiKb = 256;
    // Pins
    public const int MaxPinnedMessages = 50;
    // Search
    public const int MaxSearchResults = 50;
    public const int MinSearchLength = 2;

    // Lookups
    public const int MaxUsersPerLookup = 200;

    // Attachments — files are stored in the media manager.
    public const int MaxAttachments = 10;
    /// <summary>Matches the commons media settings default; the media manager enforces the authoritative limit.</summary>
    public const long MaxAttachmentBytes = 25 * 1024 * 1024;

    // Scheduling
    public const int MaxScheduledPerUser = 100;
    public static readonly TimeSpan DirectoryCacheDuration = TimeSpan.FromMinutes(5);

    // Link previews
    public const int MaxLinkPreviewsPerMinute = 60;

    // Activity
    public const int MaxActivityScan = 500;
    public const int ActivityDays = 30;
    public const int MaxActivityPerChannel = 300;
    public const int MaxActivityItems = 150;
    public const int MaxMyThreads = 50;
    public const int MaxSentShown = 50;
    public const int MaxScheduleDays = 120;
    public const int MinScheduleAheadSeconds = 30;
    public static readonly TimeSpan PresenceWindow = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Together with RateLimitCount below, this gives a budget of 5 per 1-second window.
    /// </summary>
    public static readonly TimeSpan RateLimitWindow = TimeSpan.FromSeconds(1);
    public const int RateLimitCount = 5;
    /// <summary>
    /// Equal to MinScheduleAheadSeconds, both 30 seconds. MaxScheduledPerPass just below caps one
    /// pass at 50 items.
    /// </summary>
    public const int SchedulerTickSeconds = 30;
    public const int MaxScheduledPerPass = 50;
    public const int MaxChannelFileMessages = 300;

    // Media-manager storage
    public const string MediaRootFolder = "Nexus";
    public const string MediaDirectFolder = "Direct messages";
    public const int MaxFolderNameLength = 100;

    // Status & presence
    public const int MaxStatusTextLength = 100;

    // Saved items
    public const int MaxSavedItems = 500;

    // Forwarding
    public const int MaxForwardCommentLength = 4000;
}
