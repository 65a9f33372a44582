/*
 * Exposes the app's success codes through an extension on SuccessCodes, in the shape of its error
 * codes: HourglassApp().DATA_HAS_BEEN_FETCHED on a SuccessCodes value.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Hourglass.Extensions
{
    public class HourglassAppSuccessCodes
    {
        public readonly SuccessCode DATA_HAS_BEEN_FETCHED = new()
        {
            Code = "DATA_HAS_BEEN_FETCHED",
            Message = "OBROVIK_APP_HOURGLASS_DATA_HAS_BEEN_FETCHED",
            Type = "HourglassApp",
        };
    }

    public static class HourglassAppSuccessCodeExtension
    {
        public static HourglassAppSuccessCodes HourglassApp(
            this SuccessCodes sc
        )
        {
            return new HourglassAppSuccessCodes();
        }
    }
}
