/*
 * Holds a fixed catalog of SuccessCode values for the Nexus area as public read-only instance
 * fields, so callers pick a prepared field instead of building the object themselves. Every entry
 * has the same shape: Code matches the field name, Message is Code with OBROVIK_APP_NEXUS_ in
 * front, AdditionalSuccessInformation is null and Type is "Nexus". The fields are instance members
 * with initializers, so each new NexusAppSuccessCodes runs every initializer in declaration order
 * and holds its own set of objects. No method reads or combines the entries, and the section
 * comments only group them for readers.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Nexus.Extension;

/// <summary>
/// There are no static members and no explicit constructor, so callers must create an instance to
/// reach any code. Every instance allocates the whole catalog again, and the Code strings, not the
/// objects, stay the same from one instance to the next.
/// </summary>
public class NexusAppSuccessCodes
{
    /// <summary>
    /// Worked example of the pattern: the field CHANNELS_LOADED yields Code "CHANNELS_LOADED" and
    /// Message "OBROVIK_APP_NEXUS_CHANNELS_LOADED", which is the fixed prefix followed by the Code.
    /// readonly only stops the field from being pointed at another object after construction; it
    /// does not freeze the properties that the initializer sets.
    /// </summary>
    public readonly SuccessCode CHANNELS_LOADED = new SuccessCode() { Code = "CHANNELS_LOADED", Message = "OBROVIK_APP_NEXUS_CHANNELS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// AdditionalSuccessInformation is set to null explicitly on every entry, which replaces any
    /// default value that SuccessCode might give that property. Code that uses these fields should
    /// expect no extra information from the catalog itself.
    /// </summary>
    public readonly SuccessCode CHANNEL_CREATED = new SuccessCode() { Code = "CHANNEL_CREATED", Message = "OBROVIK_APP_NEXUS_CHANNEL_CREATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CHANNEL_UPDATED = new SuccessCode() { Code = "CHANNEL_UPDATED", Message = "OBROVIK_APP_NEXUS_CHANNEL_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// This entry and CHANNEL_UNARCHIVED further down are separate codes with separate messages.
    /// Neither one is derived from the other, so renaming one leaves the other as it is.
    /// </summary>
    public readonly SuccessCode CHANNEL_ARCHIVED = new SuccessCode() { Code = "CHANNEL_ARCHIVED", Message = "OBROVIK_APP_NEXUS_CHANNEL_ARCHIVED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode EMOJI_LOADED = new SuccessCode() { Code = "EMOJI_LOADED", Message = "OBROVIK_APP_NEXUS_EMOJI_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode EMOJI_ADDED = new SuccessCode() { Code = "EMOJI_ADDED", Message = "OBROVIK_APP_NEXUS_EMOJI_ADDED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode EMOJI_DELETED = new SuccessCode() { Code = "EMOJI_DELETED", Message = "OBROVIK_APP_NEXUS_EMOJI_DELETED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode INSIGHTS_LOADED = new SuccessCode() { Code = "INSIGHTS_LOADED", Message = "OBROVIK_APP_NEXUS_INSIGHTS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode UNREADS_LOADED = new SuccessCode() { Code = "UNREADS_LOADED", Message = "OBROVIK_APP_NEXUS_UNREADS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// When you add an entry, keep the field name, the Code and the Message suffix identical, as
    /// here. A mismatch would make the Code differ from what the field name leads a reader to
    /// expect.
    /// </summary>
    public readonly SuccessCode CHANNEL_EXPORTED = new SuccessCode() { Code = "CHANNEL_EXPORTED", Message = "OBROVIK_APP_NEXUS_CHANNEL_EXPORTED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// Not every Code follows a noun-plus-verb form; this one ends in READY. The prefix rule for
    /// Message still applies unchanged.
    /// </summary>
    public readonly SuccessCode SUMMARY_READY = new SuccessCode() { Code = "SUMMARY_READY", Message = "OBROVIK_APP_NEXUS_SUMMARY_READY", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode SETTINGS_LOADED = new SuccessCode() { Code = "SETTINGS_LOADED", Message = "OBROVIK_APP_NEXUS_SETTINGS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode AUDIT_LOADED = new SuccessCode() { Code = "AUDIT_LOADED", Message = "OBROVIK_APP_NEXUS_AUDIT_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode WEBHOOKS_LOADED = new SuccessCode() { Code = "WEBHOOKS_LOADED", Message = "OBROVIK_APP_NEXUS_WEBHOOKS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode WEBHOOK_SAVED = new SuccessCode() { Code = "WEBHOOK_SAVED", Message = "OBROVIK_APP_NEXUS_WEBHOOK_SAVED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode WEBHOOK_DELETED = new SuccessCode() { Code = "WEBHOOK_DELETED", Message = "OBROVIK_APP_NEXUS_WEBHOOK_DELETED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode WORKFLOWS_LOADED = new SuccessCode() { Code = "WORKFLOWS_LOADED", Message = "OBROVIK_APP_NEXUS_WORKFLOWS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode WORKFLOW_SAVED = new SuccessCode() { Code = "WORKFLOW_SAVED", Message = "OBROVIK_APP_NEXUS_WORKFLOW_SAVED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode WORKFLOW_DELETED = new SuccessCode() { Code = "WORKFLOW_DELETED", Message = "OBROVIK_APP_NEXUS_WORKFLOW_DELETED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode LISTS_LOADED = new SuccessCode() { Code = "LISTS_LOADED", Message = "OBROVIK_APP_NEXUS_LISTS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode LIST_SAVED = new SuccessCode() { Code = "LIST_SAVED", Message = "OBROVIK_APP_NEXUS_LIST_SAVED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode LIST_DELETED = new SuccessCode() { Code = "LIST_DELETED", Message = "OBROVIK_APP_NEXUS_LIST_DELETED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode GROUPS_LOADED = new SuccessCode() { Code = "GROUPS_LOADED", Message = "OBROVIK_APP_NEXUS_GROUPS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode GROUP_SAVED = new SuccessCode() { Code = "GROUP_SAVED", Message = "OBROVIK_APP_NEXUS_GROUP_SAVED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode GROUP_DELETED = new SuccessCode() { Code = "GROUP_DELETED", Message = "OBROVIK_APP_NEXUS_GROUP_DELETED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// Poll entries follow the same construction. Type stays "Nexus" here as it does everywhere in
    /// the class, so Type cannot be used to tell poll codes apart from channel or message codes.
    /// </summary>
    public readonly SuccessCode POLL_CREATED = new SuccessCode() { Code = "POLL_CREATED", Message = "OBROVIK_APP_NEXUS_POLL_CREATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode POLL_VOTED = new SuccessCode() { Code = "POLL_VOTED", Message = "OBROVIK_APP_NEXUS_POLL_VOTED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// Longer Codes such as this one are still copied whole into the Message after the prefix, with
    /// no shortening, so the Message gets longer by exactly the length of the Code.
    /// </summary>
    public readonly SuccessCode POLL_CLOSED_BY_AUTHOR = new SuccessCode() { Code = "POLL_CLOSED_BY_AUTHOR", Message = "OBROVIK_APP_NEXUS_POLL_CLOSED_BY_AUTHOR", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode EDIT_HISTORY_LOADED = new SuccessCode() { Code = "EDIT_HISTORY_LOADED", Message = "OBROVIK_APP_NEXUS_EDIT_HISTORY_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode ACTIVITY_LOADED = new SuccessCode() { Code = "ACTIVITY_LOADED", Message = "OBROVIK_APP_NEXUS_ACTIVITY_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode SHARED_TO_CONVERSATION = new SuccessCode() { Code = "SHARED_TO_CONVERSATION", Message = "OBROVIK_APP_NEXUS_SHARED_TO_CONVERSATION", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CHANNEL_LINKS_UPDATED = new SuccessCode() { Code = "CHANNEL_LINKS_UPDATED", Message = "OBROVIK_APP_NEXUS_CHANNEL_LINKS_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CANVAS_LOADED = new SuccessCode() { Code = "CANVAS_LOADED", Message = "OBROVIK_APP_NEXUS_CANVAS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CANVAS_SAVED = new SuccessCode() { Code = "CANVAS_SAVED", Message = "OBROVIK_APP_NEXUS_CANVAS_SAVED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CANVAS_DELETED = new SuccessCode() { Code = "CANVAS_DELETED", Message = "OBROVIK_APP_NEXUS_CANVAS_DELETED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode PLAN_LOADED = new SuccessCode() { Code = "PLAN_LOADED", Message = "OBROVIK_APP_NEXUS_PLAN_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CANVAS_FEEDBACK_LOADED = new SuccessCode() { Code = "CANVAS_FEEDBACK_LOADED", Message = "OBROVIK_APP_NEXUS_CANVAS_FEEDBACK_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CANVAS_FEEDBACK_UPDATED = new SuccessCode() { Code = "CANVAS_FEEDBACK_UPDATED", Message = "OBROVIK_APP_NEXUS_CANVAS_FEEDBACK_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CANVAS_VERSIONS_LOADED = new SuccessCode() { Code = "CANVAS_VERSIONS_LOADED", Message = "OBROVIK_APP_NEXUS_CANVAS_VERSIONS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// Canvas entries take up a long run of fields. Their order in the file has no effect beyond
    /// the order in which the initializers run when an instance is created.
    /// </summary>
    public readonly SuccessCode CANVAS_RESTORED = new SuccessCode() { Code = "CANVAS_RESTORED", Message = "OBROVIK_APP_NEXUS_CANVAS_RESTORED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CANVAS_TEMPLATE_SAVED = new SuccessCode() { Code = "CANVAS_TEMPLATE_SAVED", Message = "OBROVIK_APP_NEXUS_CANVAS_TEMPLATE_SAVED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CANVAS_TEMPLATE_DELETED = new SuccessCode() { Code = "CANVAS_TEMPLATE_DELETED", Message = "OBROVIK_APP_NEXUS_CANVAS_TEMPLATE_DELETED", AdditionalSuccessInformation = null, Type = "Nexus" };

    // Channel section & role management
    public readonly SuccessCode CHANNEL_SECTION_UPDATED = new SuccessCode() { Code = "CHANNEL_SECTION_UPDATED", Message = "OBROVIK_APP_NEXUS_CHANNEL_SECTION_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// From here on, comment headers split the catalog into topics. The headers change nothing at
    /// runtime, and every entry under them is built exactly like the ones above.
    /// </summary>
    public readonly SuccessCode CHANNEL_NOTIFY_UPDATED = new SuccessCode() { Code = "CHANNEL_NOTIFY_UPDATED", Message = "OBROVIK_APP_NEXUS_CHANNEL_NOTIFY_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode DND_UPDATED = new SuccessCode() { Code = "DND_UPDATED", Message = "OBROVIK_APP_NEXUS_DND_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// This is the counterpart of CHANNEL_ARCHIVED. Keep both Codes distinct so that the two
    /// outcomes can be told apart by their Code string.
    /// </summary>
    public readonly SuccessCode CHANNEL_UNARCHIVED = new SuccessCode() { Code = "CHANNEL_UNARCHIVED", Message = "OBROVIK_APP_NEXUS_CHANNEL_UNARCHIVED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CHANNEL_JOINED = new SuccessCode() { Code = "CHANNEL_JOINED", Message = "OBROVIK_APP_NEXUS_CHANNEL_JOINED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CHANNEL_LEFT = new SuccessCode() { Code = "CHANNEL_LEFT", Message = "OBROVIK_APP_NEXUS_CHANNEL_LEFT", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CHANNEL_READ = new SuccessCode() { Code = "CHANNEL_READ", Message = "OBROVIK_APP_NEXUS_CHANNEL_READ", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode CHANNEL_STARRED = new SuccessCode() { Code = "CHANNEL_STARRED", Message = "OBROVIK_APP_NEXUS_CHANNEL_STARRED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// MEMBERS_LOADED in the plural and the singular MEMBER_ADDED, MEMBER_ROLE_UPDATED and
    /// MEMBER_REMOVED are four different Codes. Only the suffix separates them.
    /// </summary>
    public readonly SuccessCode MEMBERS_LOADED = new SuccessCode() { Code = "MEMBERS_LOADED", Message = "OBROVIK_APP_NEXUS_MEMBERS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode MEMBER_ADDED = new SuccessCode() { Code = "MEMBER_ADDED", Message = "OBROVIK_APP_NEXUS_MEMBER_ADDED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode MEMBER_ROLE_UPDATED = new SuccessCode() { Code = "MEMBER_ROLE_UPDATED", Message = "OBROVIK_APP_NEXUS_MEMBER_ROLE_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode MEMBER_REMOVED = new SuccessCode() { Code = "MEMBER_REMOVED", Message = "OBROVIK_APP_NEXUS_MEMBER_REMOVED", AdditionalSuccessInformation = null, Type = "Nexus" };

    // Messaging
    public readonly SuccessCode MESSAGES_LOADED = new SuccessCode() { Code = "MESSAGES_LOADED", Message = "OBROVIK_APP_NEXUS_MESSAGES_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode MESSAGE_SENT = new SuccessCode() { Code = "MESSAGE_SENT", Message = "OBROVIK_APP_NEXUS_MESSAGE_SENT", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode MESSAGE_UPDATED = new SuccessCode() { Code = "MESSAGE_UPDATED", Message = "OBROVIK_APP_NEXUS_MESSAGE_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode MESSAGE_DELETED = new SuccessCode() { Code = "MESSAGE_DELETED", Message = "OBROVIK_APP_NEXUS_MESSAGE_DELETED", AdditionalSuccessInformation = null, Type = "Nexus" };

    // People & DMs
    public readonly SuccessCode PEOPLE_LOADED = new SuccessCode() { Code = "PEOPLE_LOADED", Message = "OBROVIK_APP_NEXUS_PEOPLE_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// This sits under the People header with the same construction. Its Message is the prefix plus
    /// SUBSCRIPTION_ALLOWED.
    /// </summary>
    public readonly SuccessCode SUBSCRIPTION_ALLOWED = new SuccessCode() { Code = "SUBSCRIPTION_ALLOWED", Message = "OBROVIK_APP_NEXUS_SUBSCRIPTION_ALLOWED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode DIRECT_MESSAGE_OPENED = new SuccessCode() { Code = "DIRECT_MESSAGE_OPENED", Message = "OBROVIK_APP_NEXUS_DIRECT_MESSAGE_OPENED", AdditionalSuccessInformation = null, Type = "Nexus" };

    // Threads, reactions, pins
    public readonly SuccessCode THREAD_LOADED = new SuccessCode() { Code = "THREAD_LOADED", Message = "OBROVIK_APP_NEXUS_THREAD_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode REACTION_UPDATED = new SuccessCode() { Code = "REACTION_UPDATED", Message = "OBROVIK_APP_NEXUS_REACTION_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// PIN_UPDATED here and PINS_LOADED under Content differ in plural form and in suffix. Each has
    /// its own field and its own Code.
    /// </summary>
    public readonly SuccessCode PIN_UPDATED = new SuccessCode() { Code = "PIN_UPDATED", Message = "OBROVIK_APP_NEXUS_PIN_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };

    // Content
    public readonly SuccessCode CHANNEL_FILES_LOADED = new SuccessCode() { Code = "CHANNEL_FILES_LOADED", Message = "OBROVIK_APP_NEXUS_CHANNEL_FILES_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// Content entries are the plural list loaders. Their Messages carry the same prefix, which
    /// keeps all Nexus messages in one naming space.
    /// </summary>
    public readonly SuccessCode PINS_LOADED = new SuccessCode() { Code = "PINS_LOADED", Message = "OBROVIK_APP_NEXUS_PINS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };

    // Preferences & discovery
    public readonly SuccessCode CHANNEL_MUTE_UPDATED = new SuccessCode() { Code = "CHANNEL_MUTE_UPDATED", Message = "OBROVIK_APP_NEXUS_CHANNEL_MUTE_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// SEARCH_RESULTS names a result rather than an action. This makes no difference to how the
    /// entry is built.
    /// </summary>
    public readonly SuccessCode SEARCH_RESULTS = new SuccessCode() { Code = "SEARCH_RESULTS", Message = "OBROVIK_APP_NEXUS_SEARCH_RESULTS", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode PRESENCE_LOADED = new SuccessCode() { Code = "PRESENCE_LOADED", Message = "OBROVIK_APP_NEXUS_PRESENCE_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode PHOTOS_LOADED = new SuccessCode() { Code = "PHOTOS_LOADED", Message = "OBROVIK_APP_NEXUS_PHOTOS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// The last entry in the preferences and discovery group. Its Type and
    /// AdditionalSuccessInformation match the rest of the catalog.
    /// </summary>
    public readonly SuccessCode TYPING_SENT = new SuccessCode() { Code = "TYPING_SENT", Message = "OBROVIK_APP_NEXUS_TYPING_SENT", AdditionalSuccessInformation = null, Type = "Nexus" };

    // Attachments, forwarding, unread state, status
    public readonly SuccessCode ATTACHMENT_UPLOADED = new SuccessCode() { Code = "ATTACHMENT_UPLOADED", Message = "OBROVIK_APP_NEXUS_ATTACHMENT_UPLOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode MESSAGE_FORWARDED = new SuccessCode() { Code = "MESSAGE_FORWARDED", Message = "OBROVIK_APP_NEXUS_MESSAGE_FORWARDED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// MARKED_UNREAD is separate from UNREADS_LOADED near the top of the class. They do not share a
    /// Code, even though both concern unread state.
    /// </summary>
    public readonly SuccessCode MARKED_UNREAD = new SuccessCode() { Code = "MARKED_UNREAD", Message = "OBROVIK_APP_NEXUS_MARKED_UNREAD", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode STATUS_UPDATED = new SuccessCode() { Code = "STATUS_UPDATED", Message = "OBROVIK_APP_NEXUS_STATUS_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };

    // Profile, saved, reminders, scheduled, threads
    public readonly SuccessCode PROFILE_LOADED = new SuccessCode() { Code = "PROFILE_LOADED", Message = "OBROVIK_APP_NEXUS_PROFILE_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// SAVED_UPDATED and SAVED_LOADED, declared next to each other, share the SAVED stem but are
    /// two distinct Codes.
    /// </summary>
    public readonly SuccessCode SAVED_UPDATED = new SuccessCode() { Code = "SAVED_UPDATED", Message = "OBROVIK_APP_NEXUS_SAVED_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode SAVED_LOADED = new SuccessCode() { Code = "SAVED_LOADED", Message = "OBROVIK_APP_NEXUS_SAVED_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode REMINDERS_LOADED = new SuccessCode() { Code = "REMINDERS_LOADED", Message = "OBROVIK_APP_NEXUS_REMINDERS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// The scheduled entries here and below are four separate Codes: MESSAGE_SCHEDULED,
    /// SCHEDULED_LOADED, SCHEDULED_UPDATED and SCHEDULED_CANCELLED. Only the first starts with
    /// MESSAGE_.
    /// </summary>
    public readonly SuccessCode MESSAGE_SCHEDULED = new SuccessCode() { Code = "MESSAGE_SCHEDULED", Message = "OBROVIK_APP_NEXUS_MESSAGE_SCHEDULED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode SCHEDULED_LOADED = new SuccessCode() { Code = "SCHEDULED_LOADED", Message = "OBROVIK_APP_NEXUS_SCHEDULED_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode SCHEDULED_UPDATED = new SuccessCode() { Code = "SCHEDULED_UPDATED", Message = "OBROVIK_APP_NEXUS_SCHEDULED_UPDATED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode SCHEDULED_CANCELLED = new SuccessCode() { Code = "SCHEDULED_CANCELLED", Message = "OBROVIK_APP_NEXUS_SCHEDULED_CANCELLED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// THREADS_LOADED appears under the Profile header, away from THREAD_LOADED in the Threads
    /// section. Search the whole class before adding a thread-related Code, so that you do not add
    /// a duplicate.
    /// </summary>
    public readonly SuccessCode THREADS_LOADED = new SuccessCode() { Code = "THREADS_LOADED", Message = "OBROVIK_APP_NEXUS_THREADS_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    public readonly SuccessCode SENT_LOADED = new SuccessCode() { Code = "SENT_LOADED", Message = "OBROVIK_APP_NEXUS_SENT_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// LINK_PREVIEW_LOADED and LINK_PREVIEWS_HIDDEN differ in plural form as well as in their final
    /// word. Copy the exact Code when you match on it.
    /// </summary>
    public readonly SuccessCode LINK_PREVIEW_LOADED = new SuccessCode() { Code = "LINK_PREVIEW_LOADED", Message = "OBROVIK_APP_NEXUS_LINK_PREVIEW_LOADED", AdditionalSuccessInformation = null, Type = "Nexus" };
    /// <summary>
    /// This is the final entry, and its initializer runs last when an instance is constructed. An
    /// entry appended after it follows the same pattern and runs after it.
    /// </summary>
    public readonly SuccessCode LINK_PREVIEWS_HIDDEN = new SuccessCode() { Code = "LINK_PREVIEWS_HIDDEN", Message = "OBROVIK_APP_NEXUS_LINK_PREVIEWS_HIDDEN", AdditionalSuccessInformation = null, Type = "Nexus" };
}
