/*
 * Query for listing registry packages; every field is nullable, so a request may leave any of them
 * unset.
 */
namespace TalteRex.App.WorkspaceManager.Models;

public class ListRegistryPackagesModel
{
    public string? Search { get; set; }
    public string? Type { get; set; }
    public string? Channel { get; set; }
    public int? Limit { get; set; }
    public int? Offset { get; set; }
    public bool? IncludeManifest { get; set; }
}
