/*
 * Request payload for TestComponentConfiguration: the target component's code and type plus the
 * configuration to check.
 */
namespace TalteRex.App.WorkspaceManager.Models;

public class TestComponentConfigurationModel
{
    public string Code { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public Dictionary<string, object> Configuration { get; set; } = new Dictionary<string, object>();
}
