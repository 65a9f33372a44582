/*
 * Carries one tier's allowances as numbers and on/off switches. All properties are init-only, so
 * they are set only while an instance is being created, as NexusPlans does, and stay fixed
 * afterwards.
 */
namespace TalteRex.App.Nexus.Constants;

/// <summary>
/// What one tier allows. <see cref="int.MaxValue"/> and <c>true</c> mean unlimited / enabled.
/// The numbers live in <see cref="NexusPlans"/> and nowhere else.
/// </summary>
public sealed class NexusPlanLimits
{
    /// <summary>
    /// A cap set to this means no limit. Any ordinary count stays below int.MaxValue, so a plain
    /// less-than comparison needs no special case.
    /// </summary>
    public const int Unlimited = int.MaxValue;

    public int MaxChannels { get; init; }
    public int MaxPrivateChannels { get; init; }
    public int MessageHistoryDays { get; init; }
    public int MaxAttachmentMb { get; init; }
    public int MaxAttachmentsPerMessage { get; init; }
    public int MaxDirectParticipants { get; init; }
    public int MaxGroups { get; init; }
    public int MaxGroupMembers { get; init; }
    public int MaxBookmarksPerChannel { get; init; }
    public int MaxPinsPerChannel { get; init; }
    public int MaxScheduledPerUser { get; init; }
    public int MaxSavedPerUser { get; init; }
    public int MaxPollOptions { get; init; }
    public int EditHistoryVersions { get; init; }
    public int MaxCanvasesPerChannel { get; init; }
    public int MaxCanvasLength { get; init; }   // characters of serialized blocks
    public int CanvasHistoryDays { get; init; } // 0 = none, int.MaxValue = unlimited
    /// <summary>
    /// CanvasTemplates and CustomCanvasTemplates are separate switches. In NexusPlans the first is
    /// on from BASIC up, while the second is on only for ADVANCED and PREMIUM.
    /// </summary>
    public bool CanvasTemplates { get; init; }
    public bool CustomCanvasTemplates { get; init; }
    public bool LinkPreviews { get; init; }
    public bool VoiceMessages { get; init; }
    public bool ForwardMessages { get; init; }
    public bool OwnersOnlyChannels { get; init; }
    public bool CustomSections { get; init; }
    public bool Reminders { get; init; }
    public bool DoNotDisturb { get; init; }
}
