/*
 * Names a cache key to remove; IsPrefix flags the key as a prefix.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

public class RemoveL1CacheModel
{
    public string Key { get; set; } = "";
    public bool IsPrefix { get; set; }
}
