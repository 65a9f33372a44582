/*
 * Request to store any object in L1. The default expiry is absolute, after three seconds.
 */
namespace TalteRex.Abstractions.Providers.L1Cache;

public class SetL1CacheModel
{
    public string Key { get; set; } = "";

    public object? Entry { get; set; }

    public L1CacheExpiration Expiration { get; set; }
        = L1CacheExpiration.Absolute(TimeSpan.FromSeconds(3));
}
