/*
 * Request to increment an L2 key; By defaults to 1, and as a long it also accepts negative steps.
 */
namespace TalteRex.Abstractions.Providers.L2Cache;

public class IncrementL2CacheModel
{
    public string Key { get; set; } = "";
    public long By { get; set; } = 1;
}
