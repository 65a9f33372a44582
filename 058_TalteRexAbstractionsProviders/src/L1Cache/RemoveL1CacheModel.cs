/*
 * Request to remove one L1 key, or, with IsPrefix set, all keys starting with Key.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

public class RemoveL1CacheModel
{
    public string Key { get; set; } = "";

    public bool IsPrefix { get; set; }
}
