/*
 * Request body naming the resource type whose names are requested.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public class GetResourceNames
{
    public string ResourceType { get; set; }
}
