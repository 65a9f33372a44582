/*
 * Request body naming the collection whose policy data is requested.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public class GetPolicyDataModel
{
    public string Collection { get; set; }
}
