/*
 * Holds the string names of realtime events. Most follow a lowercase dotted subject.action form,
 * such as message.created or canvas.activity. Typing is a bare word with no dot.
 */
namespace TalteRex.App.Nexus.Constants;

/// <summary>
/// Realtime event names broadcast to subscribers.
/// </summary>
public static class NexusEvents
{
    /// <summary>
    /// Code that compares against these values must use the exact lowercase text, because C# string
    /// equality with == is ordinal and case-sensitive.
    /// </summary>
    public const string MessageCreated = "message.created";
    public const string MessageUpdated = "message.updated";
    public const string MessageDeleted = "message.deleted";
    public const string MemberJoined = "member.joined";
    public const string MemberLeft = "member.left";
    public const string MemberUpdated = "member.updated";
    public const string ChannelUpdated = "channel.updated";
    public const string ChannelAdded = "channel.added";
    public const string ChannelRemoved = "channel.removed";
    public const string Typing = "typing";
    public const string StatusUpdated = "status.updated";
    public const string CanvasUpdated = "canvas.updated";
    public const string CanvasDeleted = "canvas.deleted";
    public const string CanvasActivity = "canvas.activity";
}
