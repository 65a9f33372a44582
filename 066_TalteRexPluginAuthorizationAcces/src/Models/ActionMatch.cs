/*
 * A matched action component: its id and its actions text.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public sealed class ActionMatch
{
    public string Id { get; init; } = string.Empty;
    public string Actions { get; init; } = string.Empty;
}
