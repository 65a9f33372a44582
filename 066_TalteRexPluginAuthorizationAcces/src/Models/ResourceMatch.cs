/*
 * Pairs an ID with a resource string; both default to empty.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public sealed class ResourceMatch
{
    public string Id { get; init; } = string.Empty;
    public string Resource { get; init; } = string.Empty;
}
