/*
 * Declares only the CacheProfile enum, whose first value None is also its default value.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.LayeredCache;

public enum CacheProfile
{
    None,
    Volatile,
    Standard,
    Reference,
    Disabled,
    Meta,
    Version
}
