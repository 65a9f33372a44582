/*
 * Request body naming the collection whose records are asked for.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public class GetCollectionRecords
{
    public string Collection { get; set; }
}
