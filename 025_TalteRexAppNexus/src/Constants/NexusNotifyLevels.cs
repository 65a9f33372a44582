/*
 * Defines four notification level strings and an ordinal, case-sensitive set for checking a value
 * against them.
 */
namespace TalteRex.App.Nexus.Constants;

public static class NexusNotifyLevels
{
    public const string Default = "default";
    public const string All = "all";
    public const string Mentions = "mentions";
    public const string Nothing = "nothing";

    public static readonly HashSet<string> Valid = new(StringComparer.Ordinal)
    {
        Default, All, Mentions, Nothing
    };
}
