/*
 * Total, used and remaining storage as doubles, with no enforced unit.
 */
namespace TalteRex.Abstractions.Core;
public class StorageInfo
{
    public double Total { get; set; }
    public double Used { get; set; }
    public double Remaining { get; set; }
}
