namespace TalteRex.App.Nexus.Constants;

/// <summary>
/// The kinds of activity reported to a user.
/// </summary>
public static class NexusActivityKinds
{
    public const string Mention = "mention";
    public const string Reply = "reply";
    public const string Reaction = "reaction";
    public const string Vote = "vote";
}
