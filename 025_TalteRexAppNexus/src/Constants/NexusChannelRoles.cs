/*
 * Declares the two channel role strings, owner and member.
 */
namespace TalteRex.App.Nexus.Constants;

public static class NexusChannelRoles
{
    public const string Owner = "owner";
    public const string Member = "member";
}
