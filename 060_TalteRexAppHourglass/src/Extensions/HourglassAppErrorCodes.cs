/*
 * Exposes the app's error codes through an extension on ErrorCodes, so a caller writes
 * HourglassApp().DATA_NOT_VALID on an ErrorCodes value. Each call builds a new holder with its own
 * ErrorCode, so changing one returned code never affects another.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Hourglass.Extensions
{
    public class HourglassAppErrorCodes
    {
        public readonly ErrorCode DATA_NOT_VALID = new()
        {
            Code = "DATA_NOT_VALID",
            Message = "OBROVIK_APP_HOURGLASS_DATA_NOT_VALID",
            AdditionalErrorInformation = null,
            Type = "HourglassApp",
        };
        public readonly ErrorCode GENERIC = new()
        {
            Code = "GENERIC",
            Message = "OBROVIK_APP_HOURGLASS_GENERIC",
            AdditionalErrorInformation = null,
            Type = "HourglassApp",
        };
    }

    public static class HourglassAppErrorCodeExtension
    {
        public static HourglassAppErrorCodes HourglassApp(
            this ErrorCodes ec
        )
        {
            return new HourglassAppErrorCodes();
        }
    }
}
