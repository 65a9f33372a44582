/*
 * Request payload naming the source that GetConfigurationOptions resolves into select options.
 */
namespace TalteRex.App.WorkspaceManager.Models;

public class GetConfigurationOptionsModel
{
    public string OptionsSource { get; set; } = string.Empty;
}
