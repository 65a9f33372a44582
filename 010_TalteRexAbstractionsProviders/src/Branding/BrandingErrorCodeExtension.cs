/*
 * Makes the branding error codes reachable from ErrorCodes, ignoring the receiver and creating a
 * new set on each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Branding;

public static class BrandingErrorCodeExtension
{
    public static BrandingErrorCodes Branding(this ErrorCodes ec)
    {
        return new BrandingErrorCodes();
    }
}
