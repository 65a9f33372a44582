namespace TalteRex.App.Nexus.Constants;

/// <summary>
/// The two channel kinds Nexus supports today.
/// </summary>
public static class NexusChannelKinds
{
    public const string Channel = "channel";
    public const string Direct = "dm";

    /// <summary>Prefix of direct channel names.</summary>
    public const string DirectNamePrefix = "dm-";

    /// <summary>
    /// Cap on the number of participants in a Direct channel.
    /// </summary>
    public const int MaxDirectParticipants = 15;
}
