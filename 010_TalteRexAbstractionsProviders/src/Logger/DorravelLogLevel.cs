/*
 * Severity levels in rising order, with Trace lowest, so levels compare numerically.
 */
namespace TalteRex.Abstractions.Providers.Logger
{
    public enum DorravelLogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical
    }
}
