/*
 * Request to read one L2 entry; SlidingRefresh mirrors the plugin Get's optional parameter.
 */
namespace TalteRex.Abstractions.Providers.L2Cache;

public class GetL2CacheModel
{
    public string Key { get; set; } = "";
    public TimeSpan? SlidingRefresh { get; set; }
}
