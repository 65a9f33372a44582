/*
 * Pairs an ID with a subject string; both default to empty.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public sealed class SubjectMatch
{
    public string Id { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
}
