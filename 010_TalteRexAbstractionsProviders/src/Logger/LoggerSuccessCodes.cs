/*
 * Success results for the logger, reached through a Logger() extension on SuccessCodes that
 * ignores its receiver and builds a new holder on each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Logger
{
    public class LoggerSuccessCodes
    {
      /// <summary>
      /// Code equals the field name, and Message repeats it behind a provider prefix.
      /// </summary>
      public readonly SuccessCode SUCCESSFULLY_LOGGED = new SuccessCode
      {
          Code = "SUCCESSFULLY_LOGGED",
          Message = "OBROVIK_PROVIDER_LOGGER_SUCCESSFULLY_LOGGED",
          AdditionalSuccessInformation = null,
          Type = "Logger"
      };
    }

    public static class LoggerSuccessCodeExtension
    {
        public static LoggerSuccessCodes Logger(this SuccessCodes sc)
        {
            return new LoggerSuccessCodes();
        }
    }
}
