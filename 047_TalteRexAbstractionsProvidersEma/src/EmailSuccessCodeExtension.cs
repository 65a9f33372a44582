/*
 * Exposes EmailSuccessCodes as SuccessCodes.Email(), returning a new instance per call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Email
{
    public static class EmailSuccessCodeExtension
    {
        public static EmailSuccessCodes Email(this SuccessCodes sc) => new ();
    }
}
