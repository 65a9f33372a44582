/*
 * Makes the internationalization action names reachable from ProviderActions; it ignores the
 * receiver and returns a new instance on each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Internationalization;

public static class InternationalizationProviderActionsExtension
{
    public static InternationalizationProviderActions Internationalization(this ProviderActions ev)
    {
        return new InternationalizationProviderActions();
    }
}
