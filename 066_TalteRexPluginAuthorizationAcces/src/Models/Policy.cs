/*
 * Holds one policy as subject, resources, actions, effect and conditions; effect defaults to
 * "Allow" and every list to empty.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public sealed class Policy
{
    public string Name { get; init; } = "";
    public string Subject { get; init; } = "";

    public List<string> Resources { get; init; } = new();
    public List<string> Actions { get; init; } = new();
    public string Effect { get; init; } = "Allow";

    public List<Dictionary<string, object>> Conditions { get; set; } = new();
}
