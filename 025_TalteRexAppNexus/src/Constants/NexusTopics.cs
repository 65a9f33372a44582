namespace TalteRex.App.Nexus.Constants;

/// <summary>
/// Realtime "working group" topics (service <c>nexus</c>). A user subscribes to
/// <c>channel:{id}</c> while a conversation is open, and to its own <c>user:{id}</c> always,
/// so member changes — including new direct messages — reach them without a refresh.
/// Display names ("#general") are resolved client-side from this id; it never leaves the topic.
/// </summary>
public static class NexusTopics
{
    public const string ChannelPrefix = "channel:";
    public const string UserPrefix = "user:";

    public static string Channel(Guid channelId) => $"{ChannelPrefix}{channelId}";
    public static string User(Guid userId) => $"{UserPrefix}{userId}";
}
