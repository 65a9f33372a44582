/*
 * A row of OBROVIK_CORE_INSTALLED_COMPONENTS: its attribute names are the property names.
 */
namespace TalteRex.Core.Stores;

internal sealed class CoreDefinitions
{
    public string ComponentCode { get; set; } = "";
    public string ComponentType { get; set; } = "";
    public string ResolvedVersion { get; set; } = "";
    public string Channel { get; set; } = "";
    public string ContentHash { get; set; } = "";
}
