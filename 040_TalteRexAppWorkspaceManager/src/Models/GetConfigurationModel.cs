/*
 * Request payload naming a component by code and type for configuration lookup.
 */
namespace TalteRex.App.WorkspaceManager.Models;

public class GetConfigurationModel
{
    public string Code { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}
