/*
 * Holds the single generic error code, with Type "Generic", reached through
 * ErrorCodes.Get().Generic(), which builds a new GenericErrorCodes on each call.
 */
using System;

namespace TalteRex.Abstractions.Core
{
    public class GenericErrorCodes
    {
        public static ErrorCodes Get() => ErrorCodes.Get();
        public readonly ErrorCode GENERIC = new ErrorCode { Code = "GENERIC", Message = "GENERIC", AdditionalErrorInformation = null, Type = "Generic" };
    }

    public static class GenericErrorCodesExtension
    {
        public static GenericErrorCodes Generic(this ErrorCodes ec)
        {
            return new GenericErrorCodes();
        }
    }
}
