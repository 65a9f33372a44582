/*
 * Names a collection and the ID of the record to remove from it.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;


public class DeletePolicyRecordModel
{
    public string Collection { get; set; }
    public Guid Id { get; set; }
}
