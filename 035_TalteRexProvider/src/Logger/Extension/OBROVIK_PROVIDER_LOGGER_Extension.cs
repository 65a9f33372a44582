/*
 * Adds a Logger() step to ProviderOBROVIKConfiguration that returns a new, empty
 * LoggerProviderOBROVIKConfiguration with no settings.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Logger.Extension;
public class LoggerProviderOBROVIKConfiguration
{
  public LoggerProviderOBROVIKConfiguration()
  {
  }
}
public static class LoggerProviderOBROVIKConfigurationExtension
{
  public static LoggerProviderOBROVIKConfiguration Logger(this ProviderOBROVIKConfiguration x)
  {
    return new LoggerProviderOBROVIKConfiguration();
  }
}
