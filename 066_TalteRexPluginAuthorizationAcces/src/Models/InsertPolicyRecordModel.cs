/*
 * Pairs a target collection with the field values for a new record.
 */
namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public class InsertPolicyRecordModel
{
    public string Collection { get; set; }
    public Dictionary<string, object> Data { get; set; }
}
