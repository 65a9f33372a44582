/*
 * Error results for the logger provider, reached through a Logger() extension on ErrorCodes that
 * builds a new holder on each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Logger
{
    public class LoggerErrorCodes
    {
      /// <summary>
      /// Code is a short identifier here, not the field name as in the success codes.
      /// </summary>
      public readonly ErrorCode LOGGER_OBROVIK_CONFIGURATION_MISSING = new ErrorCode
      {
          Code = "EN003",
          Message = "OBROVIK_PROVIDER_LOGGER_LOGGER_OBROVIK_CONFIGURATION_MISSING",
          AdditionalErrorInformation = null,
          Type = "Logger"
      };
    }

    public static class LoggerErrorCodeExtension
    {
        public static LoggerErrorCodes Logger(this ErrorCodes ec)
        {
            return new LoggerErrorCodes();
        }
    }
}
