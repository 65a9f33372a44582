/*
 * Request body naming the collection whose attributes are asked for.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public class GetCollectionAttributes
{
    public string Collection { get; set; }
}
