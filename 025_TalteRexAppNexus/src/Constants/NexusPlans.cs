/*
 * Maps each NexusTier to its NexusPlanLimits and names both the entitlement code that carries an
 * owner's tier and the tier used when that can't be read. The four entries rise steadily: every
 * number in NONE is at most the BASIC one, BASIC's at most ADVANCED's, and ADVANCED's at most
 * PREMIUM's. Likewise, any switch that is on in a lower tier is on in every higher one. NONE uses
 * 0 for several caps, such as private channels, groups, scheduled messages, poll options and
 * canvases.
 */
namespace TalteRex.App.Nexus.Constants;

/// <summary>
/// The single place the per-tier allowances are defined. Everything else reads
/// <see cref="Limits"/>, so a figure changes HERE and reaches every consumer.
/// Owners whose tier cannot be read default to <see cref="DefaultTier"/>.
/// </summary>
public static class NexusPlans
{
    /// <summary>
    /// Short alias that keeps the unlimited entries in the table readable. It equals int.MaxValue.
    /// </summary>
    private const int U = NexusPlanLimits.Unlimited;

    /// <summary>
    /// Typed as IReadOnlyDictionary, so callers can't add or replace tiers through it. Each entry
    /// names every NexusPlanLimits property in its initializer. A property left out would quietly
    /// default to 0 or false, which reads as "none allowed" rather than unlimited. For example,
    /// PREMIUM's MaxChannels = U means int.MaxValue, while ADVANCED's 50 is a hard cap.
    /// </summary>
    public static readonly IReadOnlyDictionary<NexusTier, NexusPlanLimits> Limits =
        new Dictionary<NexusTier, NexusPlanLimits>
        {
            [NexusTier.NONE] = new()
            {
                MaxChannels = 1, MaxPrivateChannels = 0, MessageHistoryDays = 30,
                MaxAttachmentMb = 5, MaxAttachmentsPerMessage = 1, MaxDirectParticipants = 1,
                MaxGroups = 0, MaxGroupMembers = 0, MaxBookmarksPerChannel = 2, MaxPinsPerChannel = 5,
                MaxScheduledPerUser = 0, MaxSavedPerUser = 10, MaxPollOptions = 0,
                EditHistoryVersions = 0, MaxCanvasesPerChannel = 0, MaxCanvasLength = 0, CanvasHistoryDays = 0,
                CanvasTemplates = false, CustomCanvasTemplates = false, LinkPreviews = false,
                VoiceMessages = false, ForwardMessages = false, OwnersOnlyChannels = false,
                CustomSections = false, Reminders = false, DoNotDisturb = false
            },

            [NexusTier.BASIC] = new()
            {
                MaxChannels = 6, MaxPrivateChannels = 2, MessageHistoryDays = 90,
                MaxAttachmentMb = 25, MaxAttachmentsPerMessage = 5, MaxDirectParticipants = 4,
                MaxGroups = 2, MaxGroupMembers = 20, MaxBookmarksPerChannel = 5, MaxPinsPerChannel = 20,
                MaxScheduledPerUser = 5, MaxSavedPerUser = 50, MaxPollOptions = 5,
                EditHistoryVersions = 5, MaxCanvasesPerChannel = 1, MaxCanvasLength = 20_000, CanvasHistoryDays = 0,
                CanvasTemplates = true, CustomCanvasTemplates = false, LinkPreviews = true,
                VoiceMessages = true, ForwardMessages = true, OwnersOnlyChannels = false,
                CustomSections = true, Reminders = true, DoNotDisturb = true
            },

            [NexusTier.ADVANCED] = new()
            {
                MaxChannels = 50, MaxPrivateChannels = 20, MessageHistoryDays = 365,
                MaxAttachmentMb = 100, MaxAttachmentsPerMessage = 10, MaxDirectParticipants = 8,
                MaxGroups = 20, MaxGroupMembers = 200, MaxBookmarksPerChannel = 10, MaxPinsPerChannel = 50,
                MaxScheduledPerUser = 50, MaxSavedPerUser = 500, MaxPollOptions = 10,
                EditHistoryVersions = 20, MaxCanvasesPerChannel = 5, MaxCanvasLength = 100_000, CanvasHistoryDays = 30,
                CanvasTemplates = true, CustomCanvasTemplates = true, LinkPreviews = true,
                VoiceMessages = true, ForwardMessages = true, OwnersOnlyChannels = true,
                CustomSections = true, Reminders = true, DoNotDisturb = true
            },

            [NexusTier.PREMIUM] = new()
            {
                MaxChannels = U, MaxPrivateChannels = U, MessageHistoryDays = U,
                MaxAttachmentMb = 250, MaxAttachmentsPerMessage = 20, MaxDirectParticipants = 15,
                MaxGroups = U, MaxGroupMembers = U, MaxBookmarksPerChannel = 25, MaxPinsPerChannel = 100,
                MaxScheduledPerUser = U, MaxSavedPerUser = U, MaxPollOptions = 20,
                EditHistoryVersions = 50, MaxCanvasesPerChannel = 20, MaxCanvasLength = 200_000, CanvasHistoryDays = 365,
                CanvasTemplates = true, CustomCanvasTemplates = true, LinkPreviews = true,
                VoiceMessages = true, ForwardMessages = true, OwnersOnlyChannels = true,
                CustomSections = true, Reminders = true, DoNotDisturb = true
            },
        };

    /// <summary>Entitlement code whose value is the owner's <see cref="NexusTier"/>.</summary>
    public const string TierEntitlementCode = "OBROVIK_NEXUS_TIER";
    /// <summary>
    /// PREMIUM is the most generous entry in Limits. An unreadable tier therefore grants, for
    /// example, unlimited channels and 250 MB attachments rather than NONE's 1 channel and 5 MB.
    /// </summary>
    public const NexusTier DefaultTier = NexusTier.PREMIUM;
}
