/*
 * Request payload naming the component, by code and type, and the version to update to.
 */
namespace TalteRex.App.WorkspaceManager.Models;

public class UpdateComponentModel
{
    public string Code { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}
