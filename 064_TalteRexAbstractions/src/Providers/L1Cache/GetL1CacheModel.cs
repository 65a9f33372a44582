/*
 * Carries the one cache key to read, empty by default.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

public class GetL1CacheModel
{
    public string Key { get; set; } = "";
}
