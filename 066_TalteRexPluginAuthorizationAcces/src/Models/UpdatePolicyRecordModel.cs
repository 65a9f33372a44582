/*
 * Names a record by ID and collection, with the field values to write.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public class UpdatePolicyRecordModel
{
    public Guid Id { get; set; }
    public string Collection { get; set; }
    public Dictionary<string, object> Data { get; set; }
}
