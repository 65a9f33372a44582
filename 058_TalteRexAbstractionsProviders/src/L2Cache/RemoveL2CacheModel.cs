/*
 * Request to remove one L2 key, or, with IsPrefix set, all keys starting with Key.
 */
namespace TalteRex.Abstractions.Providers.L2Cache;

public class RemoveL2CacheModel
{
    public string Key { get; set; } = "";
    public bool IsPrefix { get; set; }
}
