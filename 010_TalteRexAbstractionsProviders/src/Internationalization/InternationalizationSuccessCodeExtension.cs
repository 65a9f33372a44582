/*
 * Makes the internationalization success codes reachable from SuccessCodes; the receiver is not
 * read, and every call builds a new instance.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Internationalization;

public static class InternationalizationSuccessCodeExtension
{
    public static InternationalizationSuccessCodes Internationalization(this SuccessCodes sc)
    {
        return new InternationalizationSuccessCodes();
    }
}
