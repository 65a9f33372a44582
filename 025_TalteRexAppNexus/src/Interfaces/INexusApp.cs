/*
 * Declares the asynchronous command surface of Nexus, grouped by region into channels, canvases,
 * groups, polls, members, messages, people, saved items, realtime, lists, AI and workspace
 * administration. Every member takes one argument typed as object and returns a Task of APIResult.
 * Because of that, the compiler does not check request shapes, and caller and implementation must
 * agree on them. Results of every command come back as the same APIResult type, so callers read
 * its contents instead of relying on distinct return types.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Nexus.Interfaces;

/// <summary>
/// Public surface of the Nexus communication engine. Each command takes a request
/// object and returns an <see cref="APIResult"/>.
/// </summary>
public interface INexusApp
{
#region Channels
    /// <summary>
    /// Because obj is typed as object, passing the wrong request type still compiles, and any
    /// mismatch only shows up when an implementation reads it.
    /// </summary>
    Task<APIResult> GetChannels(object obj);

    Task<APIResult> CreateChannel(object obj);

    Task<APIResult> UpdateChannel(object obj);

    Task<APIResult> ArchiveChannel(object obj);

    Task<APIResult> UnarchiveChannel(object obj);

    Task<APIResult> SetChannelNotify(object obj);

    Task<APIResult> SetChannelSection(object obj);

    Task<APIResult> RenameSection(object obj);

    Task<APIResult> RemindMe(object obj);

    Task<APIResult> AddChannelLink(object obj);

    Task<APIResult> ShareToConversation(object obj);

    Task<APIResult> RemoveChannelLink(object obj);

    /// <summary>
    /// NexusTier declares the plan levels NONE, BASIC, ADVANCED and PREMIUM, in that order, with
    /// NONE as value zero.
    /// </summary>
    Task<APIResult> GetPlan(object obj);
#endregion

#region Canvases
    Task<APIResult> GetChannelCanvases(object obj);

    Task<APIResult> GetCanvasTemplates(object obj);

    Task<APIResult> SaveCanvasTemplate(object obj);

    Task<APIResult> DeleteCanvasTemplate(object obj);

    Task<APIResult> GetCanvas(object obj);

    Task<APIResult> CreateCanvas(object obj);

    Task<APIResult> SaveCanvas(object obj);

    Task<APIResult> DeleteCanvas(object obj);

    Task<APIResult> GetCanvasFeedback(object obj);

    Task<APIResult> AddCanvasComment(object obj);

    Task<APIResult> DeleteCanvasComment(object obj);

    Task<APIResult> ToggleCanvasReaction(object obj);

    Task<APIResult> GetCanvasVersions(object obj);

    Task<APIResult> GetCanvasVersion(object obj);

    Task<APIResult> RestoreCanvasVersion(object obj);
#endregion

#region Groups
    Task<APIResult> SetDnd(object obj);

    Task<APIResult> GetGroups(object obj);

    Task<APIResult> SaveGroup(object obj);

    Task<APIResult> DeleteGroup(object obj);
#endregion

#region Polls
    Task<APIResult> CreatePoll(object obj);

    Task<APIResult> VotePoll(object obj);

    Task<APIResult> ClosePoll(object obj);

    /// <summary>
    /// NexusActivityKinds declares the activity kind strings mention, reply, reaction and vote.
    /// </summary>
    Task<APIResult> GetActivity(object obj);

    Task<APIResult> GetEditHistory(object obj);
#endregion

#region Members
    Task<APIResult> JoinChannel(object obj);

    Task<APIResult> LeaveChannel(object obj);

    Task<APIResult> SetChannelStarred(object obj);

    Task<APIResult> MarkChannelRead(object obj);

    Task<APIResult> GetChannelMembers(object obj);

    Task<APIResult> AddChannelMember(object obj);

    Task<APIResult> RemoveChannelMember(object obj);

    /// <summary>
    /// NexusChannelRoles declares owner and member as the role strings.
    /// </summary>
    Task<APIResult> SetMemberRole(object obj);
#endregion

#region Messages
    Task<APIResult> GetMessages(object obj);

    Task<APIResult> SendMessage(object obj);

    Task<APIResult> EditMessage(object obj);

    Task<APIResult> DeleteMessage(object obj);

    Task<APIResult> GetThread(object obj);
#endregion

#region Reactions
    Task<APIResult> ToggleReaction(object obj);
#endregion

#region People
    Task<APIResult> SearchPeople(object obj);

    Task<APIResult> GetMe(object obj);

    /// <summary>
    /// NexusChannelKinds declares the dm kind, the dm- name prefix and a cap of 15 participants for
    /// direct channels.
    /// </summary>
    Task<APIResult> OpenDirectMessage(object obj);
#endregion

#region Pins, mute & typing
    Task<APIResult> TogglePin(object obj);

    Task<APIResult> GetPinned(object obj);

    Task<APIResult> SetChannelMuted(object obj);

    Task<APIResult> NotifyTyping(object obj);

    Task<APIResult> GetPresence(object obj);

    Task<APIResult> GetPhotos(object obj);

    Task<APIResult> SearchMessages(object obj);

    Task<APIResult> ForwardMessage(object obj);

    Task<APIResult> MarkUnread(object obj);

    Task<APIResult> SetMyStatus(object obj);

    Task<APIResult> GetProfile(object obj);
#endregion

#region Saved & reminders
    Task<APIResult> ToggleSaved(object obj);

    Task<APIResult> SetReminder(object obj);

    Task<APIResult> GetSaved(object obj);

    Task<APIResult> GetDueReminders(object obj);
#endregion

#region Realtime
    /// <summary>
    /// Realtime event names are declared as string constants in NexusEvents, for example
    /// message.created, status.updated or typing.
    /// </summary>
    Task<APIResult> RealtimeSubscribe(object obj);
#endregion

#region Emoji & insights
    Task<APIResult> GetCustomEmoji(object obj);

    Task<APIResult> GetChannelInsights(object obj);
#endregion

#region Unread & re-read
    Task<APIResult> GetUnreads(object obj);

    Task<APIResult> GetMessage(object obj);
#endregion

#region Export & AI
    /// <summary>
    /// Export and AI commands have the same signature as every other command, so no separate stream
    /// or file type appears at this level.
    /// </summary>
    Task<APIResult> ExportChannel(object obj);

    Task<APIResult> SummarizeConversation(object obj);

    Task<APIResult> TranslateMessage(object obj);
#endregion

#region Lists
    Task<APIResult> GetChannelLists(object obj);

    Task<APIResult> CreateList(object obj);

    Task<APIResult> UpdateList(object obj);

    Task<APIResult> DeleteList(object obj);

    Task<APIResult> GetListItems(object obj);

    Task<APIResult> SaveListItem(object obj);

    Task<APIResult> DeleteListItem(object obj);
#endregion

#region Nexus AI
    Task<APIResult> AskNexus(object obj);

    Task<APIResult> EnsureChannelDigest(object obj);
#endregion

#region Workspace admin, settings, and webhooks
    Task<APIResult> GetWorkspaceSettings(object obj);

    Task<APIResult> GetAuditLog(object obj);

    Task<APIResult> GetPushConfig(object obj);

    Task<APIResult> GetNotifyKeywords(object obj);

    Task<APIResult> SetNotifyKeywords(object obj);

    Task<APIResult> GetChannelWebhooks(object obj);

    Task<APIResult> CreateChannelWebhook(object obj);

    Task<APIResult> UpdateChannelWebhook(object obj);

    Task<APIResult> RegenerateWebhookSecret(object obj);

    Task<APIResult> DeleteChannelWebhook(object obj);

    /// <summary>
    /// Like every member here, this takes its payload as object, so any check of the incoming
    /// webhook's shape has to happen in the implementation.
    /// </summary>
    Task<APIResult> HandleIncomingWebhook(object obj);

    Task<APIResult> GetChannelWorkflows(object obj);

    Task<APIResult> SaveChannelWorkflow(object obj);

    Task<APIResult> DeleteChannelWorkflow(object obj);

    Task<APIResult> RunWorkflowNow(object obj);

    Task<APIResult> SavePushSubscription(object obj);

    Task<APIResult> DeletePushSubscription(object obj);

    Task<APIResult> ExportWorkspace(object obj);

    Task<APIResult> UpdateWorkspaceSettings(object obj);

    /// <summary>
    /// DeleteCustomEmoji sits with workspace administration, while GetCustomEmoji is in the Emoji
    /// &amp; insights region.
    /// </summary>
    Task<APIResult> DeleteCustomEmoji(object obj);
#endregion
}
