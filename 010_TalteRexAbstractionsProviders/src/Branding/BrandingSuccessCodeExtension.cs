/*
 * Makes the branding success codes reachable from SuccessCodes; the receiver is unused, and each
 * call returns a new instance.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Branding;

public static class BrandingSuccessCodeExtension
{
    public static BrandingSuccessCodes Branding(this SuccessCodes sc)
    {
        return new BrandingSuccessCodes();
    }
}
