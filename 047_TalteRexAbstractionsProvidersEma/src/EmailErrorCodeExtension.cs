/*
 * Exposes EmailErrorCodes as ErrorCodes.Email(), returning a new instance per call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Email
{
    public static class EmailErrorCodeExtension
    {
        public static EmailErrorCodes Email(this ErrorCodes ec) => new ();
    }
}
