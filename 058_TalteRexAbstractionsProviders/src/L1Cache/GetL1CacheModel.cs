/*
 * Request to read one L1 entry; unlike the L2 request, it has no sliding-refresh option.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

public class GetL1CacheModel
{
    public string Key { get; set; } = "";
}
