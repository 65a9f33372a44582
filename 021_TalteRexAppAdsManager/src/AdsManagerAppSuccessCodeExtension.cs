/*
 * Adds an extension on SuccessCodes that returns a new AdsManagerAppSuccessCodes on every call and
 * never reads the receiver.
 */
using TalteRex.Abstractions.Core;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager
{
    public static class AdsManagerAppSuccessCodeExtension
    {
        public static AdsManagerAppSuccessCodes AdsManagerApp(this SuccessCodes sc)
        {
            return new AdsManagerAppSuccessCodes();
        }
    }
}
