/*
 * Request payload for installing a component, deserialized by InstallComponent; code, version and
 * type default to empty strings, while the organization, channel and plugin map may stay null.
 */
namespace TalteRex.App.WorkspaceManager.Models;

public class InstallComponentModel
{
    public string Code { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? OrganizationSlug { get; set; }
    public string? Channel { get; set; }
    public IReadOnlyDictionary<string, string>? ProviderPlugins { get; set; }
}
