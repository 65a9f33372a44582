/*
 * Makes the internationalization error codes reachable from ErrorCodes; the receiver goes unused,
 * and each call constructs a new set.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Internationalization;

public static class InternationalizationErrorCodeExtension
{
    public static InternationalizationErrorCodes Internationalization(this ErrorCodes ec)
    {
        return new InternationalizationErrorCodes();
    }
}
