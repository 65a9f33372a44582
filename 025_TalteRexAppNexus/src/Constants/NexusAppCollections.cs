/*
 * Gives each kind of Nexus record a fixed string name, all in upper snake case with the same
 * OBROVIK_APP_NEXUS_ prefix. Because they are const, each value is copied into any code that
 * references it at build time, so changing one means rebuilding that code as well. The values must
 * stay distinct.
 */
namespace TalteRex.App.Nexus.Constants;

/// <summary>
/// Not static, yet it holds only constants, so values are read through the type name, as in
/// NexusAppCollections.Messages.
/// </summary>
public class NexusAppCollections
{
    public const string Channels = "OBROVIK_APP_NEXUS_CHANNELS";
    public const string ChannelMembers = "OBROVIK_APP_NEXUS_CHANNEL_MEMBERS";
    public const string Messages = "OBROVIK_APP_NEXUS_MESSAGES";
    public const string UserStatus = "OBROVIK_APP_NEXUS_USER_STATUS";
    public const string Saved = "OBROVIK_APP_NEXUS_SAVED";
    public const string Scheduled = "OBROVIK_APP_NEXUS_SCHEDULED";
    public const string Groups = "OBROVIK_APP_NEXUS_GROUPS";
    public const string Emoji = "OBROVIK_APP_NEXUS_EMOJI";
    public const string Settings = "OBROVIK_APP_NEXUS_SETTINGS";
    public const string Audit = "OBROVIK_APP_NEXUS_AUDIT";
    public const string PushSubscriptions = "OBROVIK_APP_NEXUS_PUSH_SUBSCRIPTIONS";
    public const string Webhooks = "OBROVIK_APP_NEXUS_WEBHOOKS";
    public const string Workflows = "OBROVIK_APP_NEXUS_WORKFLOWS";
    public const string Lists = "OBROVIK_APP_NEXUS_LISTS";
    public const string ListItems = "OBROVIK_APP_NEXUS_LIST_ITEMS";
    public const string Canvases = "OBROVIK_APP_NEXUS_CANVASES";
    public const string CanvasComments = "OBROVIK_APP_NEXUS_CANVAS_COMMENTS";
    public const string CanvasVersions = "OBROVIK_APP_NEXUS_CANVAS_VERSIONS";
    public const string CanvasTemplates = "OBROVIK_APP_NEXUS_CANVAS_TEMPLATES";
}
