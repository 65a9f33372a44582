/*
 * Request to store a string value in L2. Without an explicit Expiration, the entry expires
 * absolutely after 15 minutes.
 */
namespace TalteRex.Abstractions.Providers.L2Cache;

public class SetL2CacheModel
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public L2CacheExpiration Expiration { get; set; } =
        L2CacheExpiration.Absolute(TimeSpan.FromMinutes(15));
}
