/*
 * Names one registry package by organization slug and code, with an optional channel.
 */
namespace TalteRex.App.WorkspaceManager.Models;

public class RegistryPackageModel
{
    public string OrganizationSlug { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Channel { get; set; }
}
