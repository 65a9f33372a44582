/*
 * Gives ProviderActions a Branding accessor that ignores its receiver and returns a new instance
 * of the action names.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Branding;

public static class BrandingProviderActionsExtension
{
    public static BrandingProviderActions Branding(this ProviderActions ev)
    {
        return new BrandingProviderActions();
    }
}
